using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Node is the basic object structure used in the Brep, Topology and Geometry. It underlies
    /// all these more complex types and supplies the basic structure of such things as the list of
    /// connectivity (inputs and outputs), it's children in the Brep heirarchy and the node it uses
    /// as its parent in the Breptree.
    /// </summary>
    /// <remarks> It is one of the most basic classes in the framework. </remarks>
    [Serializable]
    [CLSCompliant(true)]
    public class IwNode : CommandWithParameters, IIdentifiable
    {
        #region Properties
        private string m_name;
        /// <summary>
        /// UniqueId is not serialized; loaded nodes start at zero until a container assigns or
        /// restores an ID.
        /// </summary>
        [NonSerialized]
        private int m_uniqueId;
        private IwExtent1d m_validRange;
        private ValidationTypes m_validityFlags;

        /// <summary>
        /// A secondary ID that is only used for serialization. This should usually be 0. 
        /// </summary>
        public int IndexForSerialization { get; set; }
        /// <summary>
        /// When true, NotifyContainerChange raises nothing, so callers can batch edits without
        /// repeated ContainerChanged events.
        /// </summary>
        public bool DisableContainerNotifications { get; set; }
        [NonSerialized]
        private IwNode m_parent;
        /// <summary>
        /// Children and relations are not part of binary serialization; children are written by
        /// WriteToDB and read back by ReadFromDB.
        /// </summary>
        [NonSerialized]
        private IwTArray<IwNode> m_children;
        [NonSerialized]
        private IwTArray<IwRelationHalf> m_relationships;

        public int UniqueId
        {
          get { return m_uniqueId; }
          set { m_uniqueId = value; }
        }

        private IwTArray<IwRelationHalf> Relationships
        {
            get { return m_relationships; }
            set { m_relationships = value; }
        }
        public String Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Get the inputs that point to this node
        /// </summary>
        public IwTArray<IwNode> Inputs
        {
            get { return GetInputs(); }
        }

        /// <summary>
        /// Get the valid parameterization range for the node
        /// </summary>
        public IwExtent1d ValidRange
        {
            get { return m_validRange; }
            set { m_validRange = value; }
        }
        /// <summary>
        /// The parent of this node in a graph. NULL if this node is the root
        /// </summary>
        public IwNode Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }
        /// <summary>
        /// Tell this node and all its children to initialize their graph connections
        /// </summary>
        public virtual void InitializeGraphRecursive()
        {
            if (Children != null)
            {
                foreach (IwNode childNode in Children)
                {
                    childNode.InitializeGraphRecursive();
                }
            }

        }

        /// <summary>
        /// The children of this node in a graph.
        /// </summary>
        virtual public IwTArray<IwNode> Children
        {
            get { return m_children; }
            private set { m_children = value; }
        }

        /// <summary>
        /// Get the other nodes in the graph connected to this one.
        /// </summary>
        public IwTArray<IwNode> Outputs
        {
            get { return GetOutputs(); }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Constructs an IwNode with no parent (is the root)
        /// </summary>
        public IwNode()
            :
            base(null, CopyConstructorFlags.None)
        {
            Parent = null;
        }

        /// <summary>
        /// Constructs an IwNode under its parent
        /// </summary>
        /// <param name="parent">The node to use as its parent</param>
        public IwNode(IwNode parent)
            :
            base(null, CopyConstructorFlags.None)
        {
            // The parent's AddChild sets Parent and, for a container, assigns the UniqueId, so a
            // derived override runs before this constructor body finishes.
            if (parent != null)
            {
                parent.AddChild(this);
            }
        }

        public void RemoveRelationshipHalf(IwRelationHalf half)
        {
            if (Relationships != null && Relationships.FindElement(half, out int index))
            {
                Relationships.RemoveAt(index);
            }
            else
            {
                IwAssert.Fails();
            }

        }

        /// <summary>
        ///  Return true if this object has a custom constructor [object-return-constructor](IwBRepDatabaseIO, aIwBrepIOPointerManager&).
        /// </summary>
        /// <returns></returns>
        public override bool HasBackPointerConstructor()
        {
            return true;
        }

        /// <summary>
        /// Return true if this class is a "top level object".
        ///  </summary>
        /// <returns></returns>
        public virtual bool IsTopLevelObjectOnly()
        {
            return false;
        }

        /// <summary>
        /// Create an IwNode that is a mimic of the one that is passed in  
        /// </summary>
        /// <param name="source">the node that you want to replicate with this new one</param>
        /// <param name="flags">0 for deep copy</param>
        public IwNode(IwNode source, CopyConstructorFlags flags)
            :
            base(null, CopyConstructorFlags.None)
        {
            if (source != null)
            {
                m_name = source.m_name;
                m_validRange = source.m_validRange;
                m_validityFlags = source.m_validityFlags;
            }

            // Only None is accepted; any other flag asserts, yet name, range and flags have
            // already been copied.
            if (flags != CopyConstructorFlags.None)
            {
                //we have to do the copies outself and call this base copy constructor to get 
                //the extra information in the node that would not be gotten by a different call.
                //fail if this happens
                IwAssert.Fails();
            }
            return;
        }
        #endregion

        /// <summary>
        /// These flags determine whether the object is thought to be valid or not
        /// They are used to tell the engine when the objects inputs change or something
        /// else happens which will require this object to be regenerated.
        /// </summary>
        public ValidationTypes ValidityFlags
        {
            get { return m_validityFlags; }
        }

        /// <summary>
        /// Copies the validity flags, name and valid range of this node to the destination. 
        /// </summary>
        /// <param name="destination"></param>
        public void CopyAttributesTo(IwNode destination)
        {
            destination.m_validityFlags = m_validityFlags;
            destination.m_name = m_name;
            destination.m_validRange = m_validRange;
        }

        /// <summary>
        /// Mark the node as invalid.
        /// </summary>
        /// <param name="flagsToInvalidate"></param>
        public virtual void Invalidate(ValidationTypes flagsToInvalidate)
        {
            // Clears just the given bits; for example flags 0b111 with 0b010 invalidated leaves
            // 0b101.
            m_validityFlags = m_validityFlags & ~flagsToInvalidate;
        }

        /// <summary>
        /// Mark the node to valid
        /// </summary>
        /// <param name="flagsToValidate"></param>
        public virtual void Validate(ValidationTypes flagsToValidate)
        {
            m_validityFlags |= flagsToValidate;
        }

        /// <summary>
        /// Test the Node to see if it is Valid for the specified type.  
        /// </summary>
        /// <param name="flagsToTest"></param>
        /// <returns></returns>
        public virtual bool IsValid(ValidationTypes flagsToTest)
        {
            // True only when every requested bit is set; testing with no bits always returns true.
            if ((m_validityFlags & flagsToTest) == flagsToTest)
                return true;
            return false;
        }

        /// <summary>
        /// Regenerates this object and its inputs if necessary
        /// </summary>
        public virtual void UpdateNode()
        {
            // Inputs are brought up to date before this node evaluates, so Evaluate sees
            // regenerated inputs.
            if (!IsValid(ValidationTypes.Geometry))
            {
                if (Inputs != null)
                {
                    foreach (IwNode input in Inputs)
                    {
                        input.UpdateNode();
                    }
                }

                Evaluate();
            }
        }

        /// <summary>
        /// This function marks all of the objects that are connected to it as invalid. 
        /// </summary>
        /// <param name="invalidateType"> A bit field of the type of validation to invalidate.</param>
        public void InvalidateForward(ValidationTypes invalidateType)
        {
            if (Outputs == null) 
            {
                return;
            }

            // Recursion follows outputs depth first without a visited set, so a node reachable by
            // two paths is invalidated once per path.
            foreach (IwNode output in Outputs)
            {
                if (output != null)
                {
                    output.Invalidate(invalidateType);
                    output.InvalidateForward(invalidateType);
                }
            }
        }

        /// <summary>
        /// Updates the input list of nodes and then recalculates the node
        /// This may be implemented in each node
        /// </summary>
        /// <param name="options"></param>
        public virtual void Edit(EditOptionsFlags options = EditOptionsFlags.None)
        {
        }

        /// <summary>
        /// This function puts all unique nodes in the graph recursively into the hash array.
        /// Only objects that can be written to a database are put into the hash table.
        /// </summary>
        /// <param name="allNodes">All nodes in graph collected into this</param>
        public void TraverseGraphCollectNodes(IwHashArray<IwNode> allNodes) 
        {
            // Non-serializable nodes and their whole subtrees are skipped, matching WriteToDB,
            // which writes only serializable children.
            if (!this.GetType().IsSerializable) return;

            // Stops at nodes already collected, so a node shared by two parents is collected and
            // descended only once.
            if (allNodes.Contains(this)) return;

            allNodes.AddUnique(this);
            if (Children == null) return;
            
            foreach (IwNode child in Children)
            {
                child.TraverseGraphCollectNodes(allNodes);
            }
        }

        public virtual void Evaluate()
        {
        }

        /// <summary>
        /// Event handlers are not serialized and must be reattached after loading.
        /// </summary>
        [field: NonSerialized]
        public event Action<bool> ContainerChanged;

        public void NotifyContainerChange()
        {
            if (null != ContainerChanged && !DisableContainerNotifications)
                ContainerChanged(true);
        }

        /// <summary>
        /// Adds a node to this node as a child.
        /// </summary>
        /// <param name="child">The node to add as a child of this node.</param>
        virtual public void AddChild(IwNode child)
        {
            IwAssert.NotNull(child);
            // Guards release builds, where the assert above may not stop execution.
            if (child == null) return;
            // An owned child is only reported; it is re-parented anyway without being removed from
            // the old parent's list.
            if (child.Parent != null)
            {
                IwAssert.Message("  Child is already owned by a parent! ");
            }
            child.Parent = this;
            if (m_children == null)
            {
                m_children = new IwTArray<IwNode>();
            }
            m_children.Add(child);
            NotifyContainerChange();
        }

        /// <summary>
        /// Add the half of a relationship to this node. The relationships are set up this
        /// way in order to return the outputs of this node in a recursing function that
        /// automatically carries down the chain until it reaches the bottom.
        /// </summary>
        /// <param name="half">The relationship half to add to this node. 
        /// The relationship half will have the node it points at accessible from it.</param>
        public void AddRelationshipHalf(IwRelationHalf half)
        {
            if (Relationships == null)
                Relationships = new IwTArray<IwRelationHalf>();
            Relationships.Add(half);
        }

        /// <summary>
        /// Adds a node to this node at the specified child index.
        /// </summary>
        /// <param name="child">The node to add as a child of this node.</param>
        /// <param name="index">The index at which to insert the node.</param>
        virtual public void InsertChild(IwNode child, int index)
        {
            IwAssert.NotNull(child);
            if (child == null) return;
            child.Parent = this;
            if (m_children == null)
            {
                m_children = new IwTArray<IwNode>();
            }

            // An index equal to Size appends; a larger index asserts and the child is not
            // inserted, though its Parent is already set.
            if (index <= m_children.Size)
            {
                m_children.InsertAt(index, child);
            }
            else
            {
                IwAssert.Fails();
            }

            NotifyContainerChange();
        }

        /// <summary>
        /// Notifies nodes in row down the chain when one or more children
        /// have been changed.
        /// </summary>
        /// <param name="theEvent">What occurred to the children just changed.</param>
        /// <param name="object1">The child involved in the event</param>
        /// <param name="object2">Another child involved in the event.</param>
        virtual public void NotifyDownTree(NotificationEvent theEvent, object object1, object object2)
        {
            //Loop over all child nodes and notify those below it.
            if (Children != null)
            {
                foreach (IwNode child in Children)
                {
                    child.NotifyDownTree(theEvent, object1, object2);
                }
            }
        }

        /// <summary>
        /// Notify nodes connected going forward about the notification
        /// </summary>
        /// <param name="notification">What occurred to the children just changed.</param>
        public void NotifyForward(Notification notification)
        {
            if (Outputs == null)
                return;

            // Every output is fully invalidated before recursing, so the whole downstream graph
            // will regenerate on its next update.
            foreach (IwNode output in Outputs)
            {
                output.Invalidate(ValidationTypes.All);
                output.NotifyForward(notification);
            }
        }

        /// <summary>
        ///  Transfer Outputs
        /// </summary>
        /// <param name="result"> The new node.</param>
        public void TransferOutputsTo(IwNode result)
        {
            // The list is taken before removal starts, so removing relations does not disturb the
            // loop that re-adds them to result.
            IwTArray<IwNode> outputs = GetOutputs();
            foreach (IwNode output in outputs)
            {
                RemoveOutput(output);
            }

            foreach (IwNode output in outputs)
            {
                result.AddOutput(output);
            }

        }
        /// <summary>
        /// Add the node input with the specified name
        /// </summary>
        /// <param name="input"></param>
        /// <param name="name"></param>
        public void AddNamedInput(IwNode input, string name)
        {
            IwAssert.NotNull(input);
            if (input == null) return;
            // The constructor registers itself on both nodes, so the new object needs no reference
            // here.
            new IwRelationHalf(this, input, IwRelationDirection.Input, name);
            NotifyContainerChange();
        }

        /// <summary>
        /// Adds an input to the node instance
        /// </summary>
        /// <param name="input">The node to add as input of this instance.</param>
        public void AddInput(IwNode input)
        {
            IwAssert.NotNull(input);
            if (input == null) return;
            new IwRelationHalf(this, input, IwRelationDirection.Input);
            NotifyContainerChange();
        }

        /// <summary>
        /// Add this node as an output of the input.
        /// </summary>
        /// <param name="output">The node to add as input of this instance.</param>
        public void AddOutput(IwNode output)
        {
            IwAssert.NotNull(output);
            // Unlike AddInput, a null output is only asserted and still passed on.
            new IwRelationHalf(this, output, IwRelationDirection.Output);
            NotifyContainerChange();
        }

        /// <summary>
        /// Print this node to the debug window
        /// </summary>
        public override void Dump()
        {
            Console.Write(ToStringDetailed(2));
        }

        /// <summary>
        /// Returns a string containing a detailed listing of this node.
        /// </summary>
        /// <param name="mode">Type of output to generate for the object.</param>
        /// <returns>The string containing the information about this file in 
        /// the form specified in the mode.</returns>
        public override string ToStringDetailed(int mode)
        {
            return this.ToString();
        }

        /// <summary>
        /// Returns a string containing a simple listing of this node.
        /// </summary>
        /// <returns>The string containing the type and name of this node.</returns>
        public override string ToString()
        {
            if (m_name != null)
            {
                return (m_name);
            }
            else
            {
                IFormatProvider fp = null;
                // Only reached when the name is null, so the name slot is always empty.
                return String.Format(fp, "{0}  Node - {1} - {2}", GetType().ToString(), m_name, NodeNumber);
            }
        }

        /// <summary>
        /// An override of the iwobject dispose method to catch resources.
        /// </summary>
        /// <param name="disposing">Set to true if being called from dispose by user, and
        /// false if called from the garbage collector (this may be obsolete here)</param>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Set before graph removal and child disposal, so a reentrant Dispose call on
                    // this node returns at once.
                    IsDisposed = true;

                    // Detaches from the parent and from input and output nodes before the relation
                    // halves are disposed.
                    RemoveFromGraph();
                    // Delete our own relationship halfs
                    if (Relationships != null)
                    {
                        Relationships.DisposeContents<IwRelationHalf>();
                        Relationships.Dispose();
                    }

                    // Dispose of any and all children of this object also.
                    if (m_children != null)
                    {
                        // Iterates over a copy because each child's Dispose removes it from
                        // m_children through RemoveChild.
                        foreach (var child in new IwTArray<IwNode>(m_children))
                        {
                            if (child != null)
                            {
                                child.Dispose();
                            }
                            else
                            {
                                IwAssert.Fails();
                            }
                        }

                        m_children = null;
                    }

                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Fills an IwTArray with all children of this node.  
        /// </summary>
        /// <param name="myChildrenArray"></param>
        public void GetArrayOfChildren(IwTArray<IwNode> myChildrenArray)
        {
            if (myChildrenArray == null) return;
            myChildrenArray.ReSet();

            if (m_children != null)
            {
                foreach (IwNode child in m_children)
                {
                    myChildrenArray.Add(child);
                }
            }
        }

        /// <summary>
        /// Get the children
        /// </summary>
        /// <returns></returns>
        public IwTArray<IwNode> GetChildren()
        {
            var children = new IwTArray<IwNode>();
            if (m_children != null)
            {
                foreach (IwNode child in m_children)
                {
                    children.Add(child);
                }
            }
            return children;
        }

        /// <summary>
        /// A templated version of GetInputs (below) to avoid having to cast from an IwNode every time. node.GetInputs&lt;IwCurve&gt;();
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IwTArray<T> GetInputs<T>() where T : IwNode
        {
            var inputs = new IwTArray<T>();

            if (Relationships == null)
            {
                // Always returns a fresh array; inputs that are not of type T are left out.
                return new IwTArray<T>();
            }

            foreach (IwRelationHalf relationshipHalf in Relationships)
            {
                if (relationshipHalf.Direction == IwRelationDirection.Input)
                {
                    T matesNode = relationshipHalf.MatesGraphNode as T;
                    if (matesNode != null)
                    {
                        inputs.Add(matesNode);
                    }
                }
            }
            return inputs;
        }

        /// <summary>
        /// Returns null when there is no input of type T; more than one asserts and the first found
        /// is kept.
        /// </summary>
        public T GetSingleInput<T>() where T : IwNode
        {
            T result = default;

            if (Relationships == null)
            {
                return null;
            }

            foreach (IwRelationHalf relationshipHalf in Relationships)
            {
                if (relationshipHalf.Direction == IwRelationDirection.Input)
                {
                    T matesNode = relationshipHalf.MatesGraphNode as T;
                    if (matesNode != null)
                    {
                        if (result == null)
                        {
                            result = matesNode;
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a IwTArray containing the inputs to this node with the specified name.  
        /// </summary>
        public IwTArray<IwNode> GetNamedInputs(string name)
        {
            var inputs = new IwTArray<IwNode>();
            GetNamedInputs(name, inputs);
            return inputs;
        }

        /// <summary>
        /// Returns a IwTArray containing all inputs to this node.  
        /// </summary>
        public IwTArray<IwNode> GetInputs()
        {
            var inputs = new IwTArray<IwNode>();
            GetInputs(inputs);
            return inputs;
        }

        /// <summary>
        /// Returns an IwTArray containing all inputs of this node recursively.  
        /// </summary>
        public IwTArray<IwNode> GetInputTreeNodes()
        {
            var result = new IwTArray<IwNode>();
            var inputArray = GetInputs();

            // Expands level by level without a visited set; a node reachable by several paths
            // appears more than once, and a cycle never ends.
            while (inputArray.Size > 0)
            {
                if (inputArray.Size == 1)
                {
                    IwNode node = inputArray[0];
                    inputArray.ReSet();
                    result.Add(node);
                    inputArray = node.GetInputs();
                }
                else
                {
                    var newInputs = new IwTArray<IwNode>();
                    foreach (IwNode input in inputArray)
                    {
                        result.Add(input);
                        var moreInputs = input.GetInputs();
                        newInputs.Append(moreInputs);
                    }
                    inputArray = newInputs;
                }
            }

            return result;
        }
        /// <summary>
        /// Returns an IwTArray containing all outputs of this node recursively.  
        /// </summary>
        public IwTArray<IwNode> GetOutputTreeNodes()
        {
            var result = new IwTArray<IwNode>();
            var inputArray = GetOutputs();

            // Same walk as GetInputTreeNodes along outputs; the variable names are reused as they
            // stand.
            while (inputArray.Size > 0)
            {
                if (inputArray.Size == 1)
                {
                    IwNode node = inputArray[0];
                    inputArray.ReSet();
                    result.Add(node);
                    inputArray = node.GetOutputs();
                }
                else
                {
                    var newInputs = new IwTArray<IwNode>();
                    foreach (IwNode input in inputArray)
                    {
                        result.Add(input);
                        var moreInputs = input.GetOutputs();
                        newInputs.Append(moreInputs);
                    }
                    inputArray = newInputs;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the entire input/output tree
        /// </summary>
        /// <returns>The entire input/output tree</returns>
        public IwTArray<IwNode> GetEntireInputOutputTree()
        {
            var result = GetInputTreeNodes();

            var outputTree = GetOutputTreeNodes();
            // The order is inputs tree, then this node, then the outputs tree.
            result.Add(this);
            result.Append(outputTree);
            outputTree.Dispose();
            return result;
        }

        /// <summary>
        /// Get the inputs for a node
        /// </summary>
        /// <param name="myInputs">Adds the inputs to this array</param>
        public void GetInputs(IwTArray<IwNode> myInputs)
        {
            myInputs.ReSet();
            if (Relationships == null) return;
            foreach (IwRelationHalf half in Relationships)
            {
                if (half.Direction == IwRelationDirection.Input)
                {
                    myInputs.Add(half.MatesGraphNode);
                }
            }
        }

        /// <summary>
        /// Gets the inputs with the specified input name
        /// </summary>
        /// <param name="name">The input name</param>
        /// <param name="myInputs">Adds the inputs to this array</param>
        public void GetNamedInputs(string name, IwTArray<IwNode> myInputs)
        {
            myInputs.ReSet();
            if (Relationships == null) return;
            foreach (IwRelationHalf half in Relationships)
            {
                if (half.Direction == IwRelationDirection.Input && half.Name == name)
                {
                    myInputs.Add(half.MatesGraphNode);
                }
            }
        }

        /// <summary>
        /// Determines if there is a relationship on this node to otherNode. 
        /// If there is a relation ship and the Output IwTArray is not null 
        /// the CONSTORED relation will be added.
        /// </summary>
        /// <param name="otherNode">The node to compare</param>
        /// <param name="direction">Set to [](Relation) to test for input, [](Relation) to test for output</param>
        /// <param name="optFoundRelations">This will be populated with the relation if there is one.</param>
        /// <returns>true if there is a relationship with otherNode</returns>
        public bool HasExistingRelation
            (
            IwNode otherNode, IwRelationDirection direction,
            IwTArray<IwRelationHalf> optFoundRelations)
        {
            bool result = false;
            if (optFoundRelations != null)
            {
                optFoundRelations.ReSet();
            }

            if (Relationships == null) return false;
            foreach (IwRelationHalf half in Relationships)
            {
                // All matches both directions.
                if (!(direction == IwRelationDirection.All || direction == half.Direction)) continue;
                if (half.MatesGraphNode != otherNode) continue;
                result = true;
                if (optFoundRelations != null)
                {
                    optFoundRelations.Add(half);
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the input or output relations in an ordered fashion to retain the
        /// ordering of how the relations were added
        /// </summary>
        /// <param name="orderedRelationHalfs">Ordered relations are put in this IwTArray</param>
        public void GetOrderedRelations(IwTArray<IwRelationHalf> orderedRelationHalfs)
        {
            orderedRelationHalfs.ReSet();
            if (Relationships == null)
            {
                return;
            }


            foreach (IwRelationHalf half in Relationships)
            {
                orderedRelationHalfs.Add(half);
            }
        }

        /// <summary>
        /// Gets the outputs with the specified output name
        /// </summary>
        /// <param name="name">The output name</param>
        public IwTArray<IwNode> GetNamedOutputs(string name)
        {
            var outputs = new IwTArray<IwNode>();
            GetNamedOutputs(name, outputs);
            return outputs;
        }

        /// <summary>
        /// Gets the outputs with the specified output name
        /// </summary>
        /// <param name="name">The output name</param>
        /// <param name="myOutputs">Adds the outputs to this array</param>
        public void GetNamedOutputs(string name, IwTArray<IwNode> myOutputs)
        {
            myOutputs.ReSet();
            if (Relationships == null) return;
            foreach (IwRelationHalf half in Relationships)
            {
                if (half.Direction == IwRelationDirection.Output && half.Name == name)
                    myOutputs.Add(half.MatesGraphNode);
            }
        }

        /// <summary>
        /// Returns a IwTArray containing all outputs to this node.  
        /// </summary>
        public IwTArray<IwNode> GetOutputs()
        {
            var outputs = new IwTArray<IwNode>();
            GetOutputs(outputs);
            return outputs;
        }

        /// <summary>
        /// Get the outputs for a node
        /// </summary>
        /// <param name="myOutputs">Adds the outputs to this array</param>
        public void GetOutputs(IwTArray<IwNode> myOutputs)
        {
            myOutputs.ReSet();
            if (Relationships == null) return;
            foreach (IwRelationHalf half in Relationships)
            {
                if (half.Direction == IwRelationDirection.Output)
                {
                    myOutputs.Add(half.MatesGraphNode);
                }
            }
        }

        /// <summary>
        /// Removes this node's child specified by node and returns true if child was found
        /// </summary>
        /// <param name="child">The child to find and remove.</param>
        public virtual void RemoveChild(IwNode child)
        {
            if (child == null) return;
            if (Children != null)
            {
                // If the child is missing, the assert fires and nothing is removed.
                if (!Children.FindElement(child, out int index))
                {
                    IwAssert.Fails(); // Child not in list?
                }
                else
                {
                    m_children.RemoveAt(index);
                    child.Parent = null;
                }
            }

            //Even if we do not find it we may need to notify the container
            NotifyContainerChange();

            return;
        }

        /// <summary>
        /// Takes an output node out of our relationship tree
        /// </summary>
        /// <param name="outputOfThis">the output node to remove from the relation.</param>
        public void RemoveOutput(IwNode outputOfThis)
        {
            // Unlike AddOutput, a null argument throws here instead of asserting.
            if (outputOfThis == null) throw new IwException("Output of this is null");
            var foundIt = new IwTArray<IwRelationHalf>();
            if (HasExistingRelation(outputOfThis, IwRelationDirection.Output, foundIt))
            {
                foreach (var half in foundIt)
                {
                    half.Dispose();
                }
            }
        }

        /// <summary>
        /// Takes an input node out of our relationship tree
        /// </summary>
        /// <param name="input">the input node to remove</param>
        public void RemoveInput(IwNode input)
        {
            if (input == null) throw new IwException("Input of this is null");
            var foundIt = new IwTArray<IwRelationHalf>();
            if (HasExistingRelation(input, IwRelationDirection.Input, foundIt))
            {
                foreach (var half in foundIt)
                {
                    half.Dispose();

                }
            }
            else
            {
                IwAssert.Message("Input of this not in list");
            }
        }

        /// <summary>
        /// Remove all input nodes of this node that are in the graph
        /// </summary>
        public void RemoveAllInputs()
        {
            foreach (var input in GetInputs())
            {
                RemoveInput(input);
            }
        }

        /// <summary>
        /// Remove all output nodes of this node that are in the graph
        /// </summary>
        public void RemoveAllOutputs()
        {
            foreach (var output in GetOutputs())
            {
                RemoveOutput(output);
            }
        }

        /// <summary>
        /// Removes this node from all the relationships in the hierarchy and generalized graph.
        /// </summary>
        public void RemoveFromGraph()
        {
            bool notify = false;
            if (Parent != null)
            {
                // Removal through the parent also releases the container ID when the parent is an
                // IwNodeContainer.
                Parent.RemoveChild(this);
                notify = true;
            }
            if (Inputs != null)
            {
                foreach (IwNode input in GetInputs())
                {
                    // Inputs are cut by asking each input to drop this node as its output.
                    input.RemoveOutput(this);
                    notify = true;
                }
            }
            if (Outputs != null)
            {
                foreach (IwNode output in GetOutputs())
                {
                    // Outputs are removed with RemoveOutput, which is not the same mechanism used
                    // for inputs.
                    RemoveOutput(output);
                    notify = true;
                }
            }
            if (notify)
            {
                NotifyContainerChange();
            }
        }

        /// <summary>
        /// Write this object to the database object.
        /// </summary>
        /// <param name="db">Database to write the object into</param>
        public override void WriteToDB(IwDatabaseIO db)
        {
            base.WriteToDB(db); // overwrite this to save application-specific data.
            // The position marks here and at the end pair with ValidatePosition in ReadFromDB;
            // both must change together.
            db.SavePosition();

            if (Children == null)
            {
                db.WriteBoolean(false);
            }
            else
            {
                db.WriteBoolean(true);
                // Only serializable children are counted and written, so the stored count can be
                // smaller than Children.Size.
                var serializableArray = new IwTArray<IwNode>();
                for (int i = 0; i < Children.Size; i++)
                {
                    IwNode child = Children[i];
                    if (child.GetType().IsSerializable)
                        serializableArray.Add(child);
                }

                db.WriteInt(serializableArray.Size);

                for (int i = 0; i < serializableArray.Size; i++)
                {
                    IwAObject.WriteObjectToDB(serializableArray[i], db);
                }

            }
            db.SavePosition();
        }


        /// <summary>
        /// Reads this object from the database object
        /// </summary>
        /// <param name="db">Database to read the object from</param>
        /// <param name="topObj">The "top" node of the object. For example, 
        /// the brep if the topology object is passed in.</param>
        /// <param name="relationIndicesDictionary">Indices of the objects connected to this one in the database.</param>
        /// <param name="attributeIndexArray">Indices of the object's attributes.</param>
        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray); // overwrite this to read app-specific data.

            db.ValidatePosition();

            bool hasChildren;
            db.ReadBoolean(out hasChildren);
            if (!hasChildren)
            {
                // Uses the private setter, replacing any children list the base read may have
                // left.
                Children = null;
            }
            else
            {
                int numChildren;
                db.ReadInt(out numChildren);
                Children = new IwTArray<IwNode>();
                for (int i = 0; i < numChildren; i++)
                {
                    var backPointer = db.BackPointer;
                    try
                    {
                        // Each child is created through its back-pointer constructor with this
                        // node as parent, which adds it to Children; the previous BackPointer is
                        // restored even on failure.
                        db.BackPointer = this;
                        IwAObject.ReadObjectFromDB(db);
                    }
                    finally
                    {
                        db.BackPointer = backPointer;
                    }
                }

            }
            db.ValidatePosition();
        }
    }
}
