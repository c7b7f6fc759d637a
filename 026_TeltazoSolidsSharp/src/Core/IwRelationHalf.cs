using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// This object represents encapsulates a relationship between graph nodes.
    /// Subsclasses include parent/child hierarchies (data and display, for example.)
    /// Relationships are connected (first object in parent node, child is in leaf node.)
    /// Leaf nodes generally depend upon their data nodes to do anything.  When a data
    /// node is deleted, its leaf node is also deleted (but the relationship is maintained 
    /// by all participating nodes.)
    /// </summary>
    public class IwRelationHalf : IwAObject
    {
        // Handle to the container for relationships
        [NonSerialized]
        public IwRelationContainer Container;
        [field: NonSerialized]
        public GraphNode GraphNode { get; set; }
        public string Name;  // Should be serialized save load for dbg

        public IwRelationDirection Direction { get; set; }
        [field: NonSerialized]
        internal IwRelationHalf Mate { get; set; }

        internal IwRelationHalf(IwRelationContainer container, IwRelationDirection dir, string name)
        {

            Container = container;
            Container.RelationNodes.Add(this);
            Direction = dir;

            this.Name = name;
            SerializationIndex = -1;
        }

        /* <summary>Creates the mate half of a relationship on the second graph node</summary> */
        private IwRelationHalf(IwRelationHalf mate, GraphNode secondNode, IwRelationDirection direction, string relationName = null)
        {
            Container = GlobalCore.OpenContext.RelationContainer;
            Mate = mate;
            mate.Mate = this;
            this.GraphNode = secondNode;
            Direction = direction;
            this.Name = relationName;
            secondNode.AddRelationshipHalf(this);
            this.Container.RelationNodes.Add(this);
        }

        public int SerializationIndex { get; set; }

        //Properties
        public GraphNode MatesGraphNode { get { return Mate.GraphNode; } }


        public IwRelationHalf(GraphNode firstNode, GraphNode secondNode, IwRelationDirection direction, string relationName = null)
        {
            Container = GlobalCore.OpenContext.RelationContainer;
            Direction = direction;
            this.GraphNode = firstNode;
            this.Name = relationName;
            if (direction == IwRelationDirection.Output)
            {
                _ = new IwRelationHalf(this, secondNode, IwRelationDirection.Input, relationName);
            }
            else if (direction == IwRelationDirection.Input)
            {
                _ = new IwRelationHalf(this, secondNode, IwRelationDirection.Output, relationName);
            }
            else if (direction == IwRelationDirection.Same)
            {
                _ = new IwRelationHalf(this, secondNode, IwRelationDirection.Same, relationName);
            }
            else
			{
                IwAssert.Throw(IwThrowExceptions.InvalidData);
			}
            firstNode.AddRelationshipHalf(this);
            this.Container.RelationNodes.Add(this);
        }
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                   
                    // The half leaves its node before the node is told, so what the node does
                    // on the notice (a command drops its inputs and outputs) no longer meets this
                    // half, whose mate may already be gone.
                    if (!this.GraphNode.IsDisposed)
                    {
                        this.GraphNode.RemoveRelationshipHalf(this);
                        this.GraphNode.Notify(IwNotifyOperation.DestructionNotification, null, null);
                    }
                    this.Container.RemoveRelationshipHalf(this);
                    if (Mate != null)
                    {
                        this.Mate.Mate = null;
                        Mate?.Dispose();
                    }
                    Mate = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
