/*
 * Models a closed ring of mesh edges for the quad-mesh topology cleaner. QuadMeshLoop wraps each
 * edge in a QuadMeshLoopNode, links the nodes into a circular previous/next list, and then groups
 * them into QuadMeshLoopSide arrays that start at corners. A node counts as a corner when the
 * direction turns sharply from the previous edge to its own. Each node points to its side and each
 * side back to its loop, so a node reaches its loop through its side. Linking has to come before
 * side building, since corner detection reads the previous node. Other constructors record a seed
 * vertex or a set of faces instead of edges.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Tessellation
{
    internal sealed partial class QuadMeshLoop
    {
        private IwTArray<QuadMeshLoopSide> sides;

        private IwTArray<QuadMeshLoopNode> nodes;

        /// <summary>
        /// Set only by the vertex constructor; the edge and face constructors leave it null.
        /// </summary>
        private IwPolyVertex seedDefect;

        private IwQuadMeshTopoCleaner cleaner;

        /// <summary>
        /// Filled only by the face constructor; a HashSet drops any face passed twice.
        /// </summary>
        private HashSet<IwPolyFace> facesInsideLoop;

        private QuadMeshLoopResult resultMesh;

        private int radius;

        private int num5SidedPolys;

        private int numTriangles;

        private int numDefects;

        /// <summary>
        /// Records the cleaner and starting vertex only; no nodes or sides are built, so Nodes and
        /// Sides stay empty.
        /// </summary>
        public QuadMeshLoop(IwQuadMeshTopoCleaner cleaner, IwPolyVertex seedDefect)
        {
            this.Cleaner = cleaner;
            this.SeedDefect = seedDefect;
            this.Sides = new IwTArray<QuadMeshLoopSide>();
            this.Nodes = new IwTArray<QuadMeshLoopNode>();
            this.FacesInsideLoop = new HashSet<IwPolyFace>();
            this.Radius = 0;
        }

        /// <summary>
        /// Adds one node per edge, in the order the edges are given, before LinkNodes and
        /// BuildSides run. Both calls therefore see the complete node list. SeedDefect stays null
        /// here. An empty edge array still reaches them with no nodes.
        /// </summary>
        public QuadMeshLoop(IwQuadMeshTopoCleaner cleaner, IwTArray<IwPolyEdge> edges)
        {
            this.Cleaner = cleaner;
            this.Sides = new IwTArray<QuadMeshLoopSide>();
            this.Nodes = new IwTArray<QuadMeshLoopNode>();
            this.FacesInsideLoop = new HashSet<IwPolyFace>();
            this.Radius = 0;
            foreach (IwPolyEdge edge in edges)
            {
                this.Nodes.Add(new QuadMeshLoopNode(edge));
            }
            this.LinkNodes();
            this.BuildSides();
        }

        /// <summary>
        /// Copies the faces into FacesInsideLoop; like the vertex constructor it builds no nodes or
        /// sides.
        /// </summary>
        public QuadMeshLoop(IwQuadMeshTopoCleaner cleaner, IwTArray<IwPolyFace> faces)
        {
            this.Cleaner = cleaner;
            this.Sides = new IwTArray<QuadMeshLoopSide>();
            this.Nodes = new IwTArray<QuadMeshLoopNode>();
            this.FacesInsideLoop = new HashSet<IwPolyFace>();
            foreach (IwPolyFace face in faces)
            {
                this.FacesInsideLoop.Add(face);
            }
            this.Radius = 0;
        }

        /// <summary>
        /// Links the nodes into a closed ring in list order.
        /// </summary>
        private void LinkNodes()
        {
            // With no nodes the loop body never runs, so the modulo by zero is never reached.
            int count = this.Nodes.Size;
            for (int i = 0; i < count; i++)
            {
                this.Nodes[i].NextNode = this.Nodes[(i + 1) % count];
                // Adding count before subtracting keeps the left operand non-negative, because C#
                // % keeps the sign of the dividend; for 4 nodes, node 0 gets next 1 and prev
                // (0+3)%4 = 3 rather than -1. A single node becomes its own next and previous.
                this.Nodes[i].PrevNode = this.Nodes[(i + count - 1) % count];
            }
        }

        /// <summary>
        /// Splits the ring into sides at its corners, each side starting at a corner node; a ring
        /// without corners is one side.
        /// </summary>
        private void BuildSides()
        {
            int count = this.Nodes.Size;
            int first = 0;
            // Starts the walk at the first corner so that no side is split across the wrap-around
            // point of the list.
            while (first < count && !this.Nodes[first].IsCorner)
            {
                first++;
            }
            // With no corner, start at node 0; count is also 0 here for an empty ring, and the
            // walk below then does nothing.
            if (first == count)
            {
                first = 0;
            }
            QuadMeshLoopSide side = null;
            for (int k = 0; k < count; k++)
            {
                QuadMeshLoopNode node = this.Nodes[(first + k) % count];
                // Example: six nodes with corners at 2 and 4 give first = 2 and sides [2, 3] and
                // [4, 5, 0, 1].
                if (side == null || node.IsCorner)
                {
                    side = new QuadMeshLoopSide(this);
                    this.Sides.Add(side);
                }
                side.Add(node);
                // Gives each node its back-reference, which QuadMeshLoopNode.Loop needs.
                node.Side = side;
            }
        }

        internal IwTArray<QuadMeshLoopSide> Sides
        {
            get
            {
                return this.sides;
            }
            private set
            {
                this.sides = value;
            }
        }

        internal IwTArray<QuadMeshLoopNode> Nodes
        {
            get
            {
                return this.nodes;
            }
            private set
            {
                this.nodes = value;
            }
        }

        /// <summary>
        /// Reads through to the cleaner on each access instead of keeping its own mesh reference.
        /// </summary>
        public IwPolyBrep Mesh
        {
            get
            {
                return this.Cleaner.Mesh;
            }
        }

        public IwPolyVertex SeedDefect
        {
            get
            {
                return this.seedDefect;
            }
            private set
            {
                this.seedDefect = value;
            }
        }

        public IwQuadMeshTopoCleaner Cleaner
        {
            get
            {
                return this.cleaner;
            }
            private set
            {
                this.cleaner = value;
            }
        }

        internal HashSet<IwPolyFace> FacesInsideLoop
        {
            get
            {
                return this.facesInsideLoop;
            }
            private set
            {
                this.facesInsideLoop = value;
            }
        }

        internal QuadMeshLoopResult ResultMesh
        {
            get
            {
                return this.resultMesh;
            }
            private set
            {
                this.resultMesh = value;
            }
        }

        /// <summary>
        /// Set to 0 by every constructor and writable only inside QuadMeshLoop.
        /// </summary>
        public int Radius
        {
            get
            {
                return this.radius;
            }
            private set
            {
                this.radius = value;
            }
        }

        public int Num5SidedPolys
        {
            get
            {
                return this.num5SidedPolys;
            }
            set
            {
                this.num5SidedPolys = value;
            }
        }

        public int NumTriangles
        {
            get
            {
                return this.numTriangles;
            }
            set
            {
                this.numTriangles = value;
            }
        }

        public int NumDefects
        {
            get
            {
                return this.numDefects;
            }
            set
            {
                this.numDefects = value;
            }
        }
    }

    /// <summary>
    /// An ordered run of loop nodes between corners; as a subclass of IwTArray it stores the nodes
    /// itself, and BuildSides adds them in ring order.
    /// </summary>
    internal sealed class QuadMeshLoopSide : IwTArray<QuadMeshLoopNode>
    {
        private QuadMeshLoop loop;

        private int cutIndex;

        public QuadMeshLoopSide(QuadMeshLoop loop)
        {
            this.Loop = loop;
            this.CutIndex = 99999999;
        }

        public QuadMeshLoop Loop
        {
            get
            {
                return this.loop;
            }
            private set
            {
                this.loop = value;
            }
        }

        /// <summary>
        /// Since BuildSides opens a side with the node that triggered it, this is that side's
        /// corner node, or node 0 for a ring without corners.
        /// </summary>
        public QuadMeshLoopNode FirstNode
        {
            get
            {
                return this.FirstElement;
            }
        }

        public int CutIndex
        {
            get
            {
                return this.cutIndex;
            }
            set
            {
                this.cutIndex = value;
            }
        }
    }

    internal sealed class QuadMeshLoopNode
    {
        private IwPolyEdge polyEdge;

        private IwPolyEdge loopMeshPolyEdge;

        private IwPolyVertex loopMeshPolyVertex;

        private QuadMeshLoopNode nextNode;

        private QuadMeshLoopNode prevNode;

        private QuadMeshLoopSide side;

        /// <summary>
        /// Static, so one threshold is shared by all nodes; every constructor resets it to 0.5
        /// radians, about 28.6 degrees.
        /// </summary>
        private static double cornerMinOuterAngle;

        public QuadMeshLoopNode(IwPolyEdge polyEdge)
        {
            // Asserts non-null because StartVertex and IsCorner dereference the edge without
            // checks.
            IwAssert.NotNull(polyEdge);
            this.PolyEdge = polyEdge;
            QuadMeshLoopNode.CornerMinOuterAngle = 0.5;
        }

        public IwPolyEdge PolyEdge
        {
            get
            {
                return this.polyEdge;
            }
            set
            {
                this.polyEdge = value;
            }
        }

        public IwPolyVertex StartVertex
        {
            get
            {
                return this.PolyEdge.StartVertex;
            }
        }

        public IwPolyEdge LoopMeshPolyEdge
        {
            get
            {
                return this.loopMeshPolyEdge;
            }
            // Also sets LoopMeshPolyVertex to the new edge's start vertex, so the value must not
            // be null and the two stay paired unless LoopMeshPolyVertex is set afterwards.
            set
            {
                this.loopMeshPolyEdge = value;
                this.LoopMeshPolyVertex = value.StartVertex;
            }
        }

        public IwPolyVertex LoopMeshPolyVertex
        {
            get
            {
                return this.loopMeshPolyVertex;
            }
            set
            {
                this.loopMeshPolyVertex = value;
            }
        }

        public QuadMeshLoopNode NextNode
        {
            get
            {
                return this.nextNode;
            }
            set
            {
                this.nextNode = value;
            }
        }

        public QuadMeshLoopNode PrevNode
        {
            get
            {
                return this.prevNode;
            }
            set
            {
                this.prevNode = value;
            }
        }

        public QuadMeshLoopSide Side
        {
            get
            {
                return this.side;
            }
            set
            {
                this.side = value;
            }
        }

        /// <summary>
        /// Throws a NullReferenceException until a side has been assigned; BuildSides does that for
        /// nodes of an edge-built loop.
        /// </summary>
        public QuadMeshLoop Loop
        {
            get
            {
                return this.Side.Loop;
            }
        }

        /// <summary>
        /// A node is a corner when the loop turns at its start vertex, from the previous node's
        /// edge to its own, by more than CornerMinOuterAngle (radians).
        /// </summary>
        public bool IsCorner
        {
            get
            {
                // PrevNode is null until LinkNodes runs, so every node reads as a non-corner
                // before linking.
                if (this.PrevNode == null)
                {
                    return false;
                }
                IwVector3d incoming = this.PrevNode.PolyEdge.EndVertex.Point - this.PrevNode.PolyEdge.StartVertex.Point;
                IwVector3d outgoing = this.PolyEdge.EndVertex.Point - this.PolyEdge.StartVertex.Point;
                // Example: a straight continuation gives 0 rad and no corner; a right-angle turn
                // gives about 1.571 rad, above 0.5, so a corner.
                return incoming.AngleBetweenInRadians(outgoing) > QuadMeshLoopNode.CornerMinOuterAngle;
            }
        }

        private static double CornerMinOuterAngle
        {
            get
            {
                return QuadMeshLoopNode.cornerMinOuterAngle;
            }
            set
            {
                QuadMeshLoopNode.cornerMinOuterAngle = value;
            }
        }
    }

    internal sealed class QuadMeshLoopResult
    {
        private IwPolyBrep mesh;

        private QuadMeshLoop loop;

        private QuadMeshLoopResultBuilder builder = new QuadMeshLoopResultBuilder();

        /// <summary>
        /// Stores only the loop; Mesh stays null after construction, since only the class itself
        /// can set it.
        /// </summary>
        public QuadMeshLoopResult(QuadMeshLoop loop)
        {
            this.Loop = loop;
        }

        public IwPolyBrep Mesh
        {
            get
            {
                return this.mesh;
            }
            private set
            {
                this.mesh = value;
            }
        }

        public QuadMeshLoop Loop
        {
            get
            {
                return this.loop;
            }
            private set
            {
                this.loop = value;
            }
        }
    }

    internal enum LoopCaseType
    {
        /// <summary>
        /// Explicit values 0 to 3 make CaseA the default.
        /// </summary>
        CaseA = 0,
        CaseB = 1,
        CaseC = 2,
        CaseD = 3
    }

    /// <summary>
    /// Plain pair of ints with no behaviour; default(IndexPair) has both fields 0.
    /// </summary>
    internal struct IndexPair
    {
        internal int First;
        internal int Second;
    }
}
