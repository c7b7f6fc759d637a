using System;
using System.Drawing;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using static Teltazo.SolidsSharp.Polygon.IwSubdivisionTweaker;
using Teltazo.SolidsSharp.BrepOperations;
using System.Diagnostics.Metrics;


namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// A run of cage edges traced in order from a tree's origin; EndCondition records how the run
    /// stopped and is what TracingTree.CanMoveDownBranch inspects.
    /// </summary>
    internal class TracingBranch : IwAObject
    {
        /// <summary>
        /// Shared across all branches, so NodeNumber is unique per process run and is never reset
        /// between executions.
        /// </summary>
        static int m_instanceCounter = 0;
        internal IwTArray<IwPolyEdge> Edges { get; set; } = new IwTArray<IwPolyEdge>();
        internal bool BranchIsLive { get; set; } = true;
        internal BranchEndCondition EndCondition { get; set; }
        internal TracingTree Tree { get; set; }
        /// <summary>
        /// Constructing a branch registers it with its tree, so a branch never exists outside a
        /// tree's Branches list.
        /// </summary>
        internal TracingBranch(TracingTree tree)
        {
            m_instanceCounter++;
            NodeNumber = m_instanceCounter;
            Tree = tree;
            Tree.Branches.Add(this);
        }
        /// <summary>
        /// Claims an edge and its radial twin for this branch and freezes both; adding the same
        /// edge twice throws from the map's Add, so each edge belongs to at most one branch.
        /// </summary>
        internal void AddEdge(IwPolyEdge edge)
        {
            Edges.Add(edge);
            Tree.Exec.EdgeToBranchMap.Add(edge, this);
            edge.IsFrozen = true;
            if (edge.Radial != null)
            {
                Tree.Exec.EdgeToBranchMap.Add(edge.Radial, this);
                edge.Radial.IsFrozen = true;
            }
            // Only the start vertex is recorded, so the end vertex of the last edge stays
            // unclaimed until the next edge starting there is added.
            Tree.Exec.UsedVertices.Add(edge.StartVertex);
        }
        /// <summary>
        /// After an edge in this branch is split, places the new half directly after the old one so
        /// Edges stays in path order.
        /// </summary>
        internal void AddEdgeAfterSplit(IwPolyEdge newEdge, IwPolyEdge edgeInBranch)
        {
            int index = -1;
            // Find the edgeInBranch
            for (var iter = 0; iter < Edges.Size; iter++)
            {
                if (ReferenceEquals(Edges[iter], edgeInBranch))
                {
                    index = iter;
                    break;
                }
            }

            // The split may have been done on the radial twin of the branch edge, in which case
            // the edge inserted is the radial's CCW neighbour rather than newEdge.
            if (index == -1)
            {
                // Try the radial
                IwPolyEdge radial = newEdge.Radial;
                for (var iter = 0; iter < Edges.Size; iter++)
                {
                    if (ReferenceEquals(Edges[iter], radial))
                    {
                        index = iter;
                        break;
                    }
                }
                // If neither edgeInBranch nor the radial is found, nothing is inserted into Edges,
                // yet the map and vertex bookkeeping below still run.
                if (index != -1)
                {
                    Edges.InsertAt(index + 1, radial.CCWPolyEdge);
                }
            }
            else
            {
                Edges.InsertAt(index + 1, newEdge);
            }

            // It can happen that we split an edge that's already in a branch
            // because we are processing the edges in the connector in order.
            if (!Tree.Exec.UsedVertices.Contains(newEdge.StartVertex))
            {
                Tree.Exec.UsedVertices.Add(newEdge.StartVertex);
            }
            else
            {
                IwAssert.Fails();
            }

            // Map Add throws on a duplicate key, so newEdge must not already belong to a branch.
            Tree.Exec.EdgeToBranchMap.Add(newEdge, this);

            IwPolyEdge radi = edgeInBranch.Radial;
            if (radi != null)
            {
                Tree.Exec.EdgeToBranchMap.Add(radi, this);
            }
        }

        public override string ToString()
        {
            StringBuilder branchString = new StringBuilder();
            branchString.AppendFormat("Branch = {0}, IsLive= {1}  Edges= {2}", NodeNumber, BranchIsLive, Edges.Size);
            return branchString.ToString();
        }
        /// <summary>
        /// Debug drawing: the whole branch in blue, then the last edge in crimson and the first in
        /// green so direction is visible; needs at least one edge.
        /// </summary>
        internal void DrawAndShow()
        {
            Gfx.Blue();
            foreach (IwPolyEdge iter in Edges)
                iter.Draw();
            Gfx.Crimson();
            Edges.LastElement.Draw();
            Gfx.Green();
            Edges.FirstElement.Draw();
            Gfx.Show(false);
        }
    }


    // A Traced Tree is a directed graph starting at an origin vertex.
    // (TracingVertex -> OriginationEdge -> EndVertex -> Branches(0..n) -> Next Edges...)
    // A tree consists of one or more branches
    // Each branch contains order list of edges from the start edge to an end edge (see branch end conditions)
    // [2 - Branches Ending in Lamina edges]               [I-Junctions]      [V - Valence N vertices]
    //  X                                                                     * * *       * * * *       
    //   X                                              .-----------.                *  *        * * *  * *  *    
    //    X------------.                                :            :
    //  X --------X--- .<===Y-----X------->            Branch A       .              *  4        *    3
    //   X                                                .            :                *  *        * * *  * *  *
    //    X------------ . - - - - - - - - - - - - - - - - -Branch B     .                * * *       * * * *       
    //  X                . - - - - - - - - - - - - - - --Branch C----..                             
    //   X---------------.                                :            :                          
    //                                                    *............*                
    //                                                                                               
    // <<node added to branch>>                                                                    
    // ===> Branch cannot move through this vertex.                                            
    // --> Branch can move through this vertex.
    // <- Branch is movable through this vertex if there are no V and I branch conditions in tree.

    internal class TracingTree : IwAObject
    {
        /// <summary>
        /// Like TracingBranch, numbering is process-wide and only increases.
        /// </summary>
        static int m_instanceCounter = 0;
        internal TracingOriginType OriginType { get; set; }
        internal IwQuadWrapTracerExec Exec { get; set; }
        internal IwPolyVertex OriginatingVertex { get; set; }
        internal IwTArray<TracingBranch> Branches { get; set; } = new IwTArray<TracingBranch>();

        /// <summary>
        /// Constructing a tree registers it with the executive's Trees list.
        /// </summary>
        internal TracingTree(IwQuadWrapTracerExec executive, IwPolyVertex originatingVertex, TracingOriginType type)
        {
            m_instanceCounter++;
            NodeNumber = m_instanceCounter;
            Exec = executive;
            Exec.Trees.Add(this);
            OriginatingVertex = originatingVertex;
            OriginType = type;
        }

        /// <summary>
        /// A branch may be followed through its end vertex only if no other branch in this tree
        /// ended at a valence vertex or an I-junction; the branch being tested is excluded so its
        /// own end condition does not block it. A tree with only this branch always allows it.
        /// </summary>
        internal bool CanMoveDownBranch(TracingBranch branchToMoveDown)
        {
            foreach (TracingBranch branch in Branches)
            {
                if (ReferenceEquals(branch, branchToMoveDown))
                    continue;
                if (branch.EndCondition == BranchEndCondition.ValenceVertex ||
                    branch.EndCondition == BranchEndCondition.IJunction )
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            StringBuilder treeString = new StringBuilder();
            treeString.AppendFormat("Tree = {0}, Type= {1}  Branches= {2}", NodeNumber, OriginType, Branches.Size);
            return treeString.ToString();
        }
    }
}
