/*
 * Keeps one traced chain of polygon edges in a tracing tree and keeps the shared executive state
 * in step with it. A new branch adds itself to its tree. Edges then arrive through AddEdge, or
 * through AddEdgeAfterSplit after a split. Both paths write to the edge-to-branch map and the
 * used-vertex set reached through Tree.Exec.
 */
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    public class TracingBranch : IwAObject
    {
        /// <summary>
        /// Static, so node numbers count up from 1 across all branches, not per tree.
        /// </summary>
        private static int m_instanceCounter;

        public BranchEndCondition EndCondition { get; set; }
        public TracingTree Tree { get; set; }
        public bool BranchIsLive { get; set; } = true;
        public IwTArray<IwPolyEdge> Edges { get; set; } = new IwTArray<IwPolyEdge>();

        /// <summary>
        /// The tree must be non-null, because the constructor adds this branch to tree.Branches.
        /// </summary>
        public TracingBranch(TracingTree tree)
        {
            m_instanceCounter++;
            NodeNumber = m_instanceCounter;

            Tree = tree;
            Tree.Branches.Add(this);
        }

        public void AddEdge(IwPolyEdge edge)
        {
            Edges.Add(edge);

            Tree.Exec.EdgeToBranchMap.Add(edge, this);
            // The edge and its radial twin both map to this branch and are frozen, so a lookup
            // from either side finds the same branch.
            edge.IsFrozen = true;

            if (edge.Radial != null)
            {
                Tree.Exec.EdgeToBranchMap.Add(edge.Radial, this);
                edge.Radial.IsFrozen = true;
            }

            Tree.Exec.UsedVertices.Add(edge.StartVertex);
        }

        public void AddEdgeAfterSplit(IwPolyEdge newEdge, IwPolyEdge edgeInBranch)
        {
            // Holds the position of edgeInBranch, or -1. For example, with Edges = [a, b, c] and
            // edgeInBranch = b, index is 1 and the result is [a, b, newEdge, c].
            int index = -1;

            for (int edgeLooper = 0; edgeLooper < Edges.Size; edgeLooper++)
            {
                if (Edges[edgeLooper] == edgeInBranch)
                {
                    index = edgeLooper;
                    break;
                }
            }

            // When edgeInBranch is not listed, the code looks for newEdge's radial and inserts
            // that radial's counterclockwise edge after it. If neither is found, Edges stays
            // unchanged, but the maps are still updated.
            if (index == -1)
            {
                IwPolyEdge radial = newEdge.Radial;

                for (int edgeLooper = 0; edgeLooper < Edges.Size; edgeLooper++)
                {
                    if (Edges[edgeLooper] == radial)
                    {
                        index = edgeLooper;
                        break;
                    }
                }

                if (index != -1)
                {
                    Edges.InsertAt(index + 1, radial.CCWPolyEdge);
                }
            }
            else
            {
                Edges.InsertAt(index + 1, newEdge);
            }

            // newEdge's start vertex is expected to be absent from the used set. If it is already
            // present, the assertion fires and the vertex is not added again.
            if (!Tree.Exec.UsedVertices.Contains(newEdge.StartVertex))
            {
                Tree.Exec.UsedVertices.Add(newEdge.StartVertex);
            }
            else
            {
                IwAssert.Fails();
            }

            Tree.Exec.EdgeToBranchMap.Add(newEdge, this);

            if (edgeInBranch.Radial != null)
            {
                Tree.Exec.EdgeToBranchMap.Add(edgeInBranch.Radial, this);
            }
        }

        public override string ToString()
        {
            StringBuilder out_buffer = new StringBuilder();

            out_buffer.AppendFormat("Branch = {0}, IsLive= {1}  Edges= {2}", NodeNumber, BranchIsLive, Edges.Size);

            return out_buffer.ToString();
        }

        public void d()
        {
            // Draws every edge in blue, then the last edge in crimson and the first in green,
            // which shows the branch direction.
            Gfx.Blue();   // Highlight Branch in blue.

            foreach (IwPolyEdge branchEdge in Edges)
            {
                branchEdge.Draw();    // Draw Branch
            }

            Gfx.Crimson();
            Edges.LastElement.Draw();	// display terminating edge
            Gfx.Green();
            Edges.FirstElement.Draw();	// display starting edge

            Gfx.Show(false);
        }

    }
}
