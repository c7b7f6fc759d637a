/*
 * Joins two edge chains of one PolyBrep by pairing their vertices, moving each pair to its
 * midpoint and gluing it. Both edge lists are first put into loop order and turned into vertex
 * chains. The second chain is then reversed and shifted to start near the first chain's first
 * vertex, and vertices at equal indexes are glued. A whole-PolyBrep snapshot written first lets
 * Undo restore the state from before gluing.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwglueedgegroupspmo", 1)]
    [Serializable]
    public class IwGlueEdgeGroupsPMO : IwPolyModelingOperation
    {
        #region Private Properties
        [NonSerialized]
        private IwTArray<IwPolyEdge> m_EdgeList1  = null;

        [NonSerialized]
        private IwTArray<IwPolyEdge> m_EdgeList2 = null;
        #endregion

        #region Public Constructors
        public IwGlueEdgeGroupsPMO() : base()
        {
        }

        public IwGlueEdgeGroupsPMO(IwTArray<IwPolyEdge> edgeList1, IwTArray<IwPolyEdge> edgeList2)
        {
            m_EdgeList1 = new IwTArray<IwPolyEdge>(edgeList1);
            m_EdgeList2 = new IwTArray<IwPolyEdge>(edgeList2);
        }
        #endregion

        #region Protected Methods
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            WritePolyBrepToUndoStream(polyBrep);
            // Undo recording stays off for the rest of the operation; the snapshot written just
            // above is what Undo restores.
            UndoDisabled = true;

            // Each list is sorted into loop order so that the vertex chains built below follow the
            // edges in sequence.
            SortEdgesIntoLoop(m_EdgeList1);
            SortEdgesIntoLoop(m_EdgeList2);

            int counter = 0;

            if (m_EdgeList1.Size <= m_EdgeList2.Size)
            {
                counter = m_EdgeList1.Size;
            }
            else
            {
                counter = m_EdgeList2.Size;
            }

            IwTArray<IwPolyVertex> m_vertChain1 = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> m_vertChain2 = new IwTArray<IwPolyVertex>();
            // One set is shared by both lists, so each vertex enters a chain once, and a vertex
            // found in edges of both lists is kept only in the first chain.
            HashSet<IwPolyVertex> vertsProcessed = new HashSet<IwPolyVertex>();

            foreach (IwPolyEdge edge in m_EdgeList1)
            {
                if (!vertsProcessed.Contains(edge.StartVertex))
                {
                    vertsProcessed.Add(edge.StartVertex);
                    m_vertChain1.Add(edge.StartVertex);
                }
                if (!vertsProcessed.Contains(edge.EndVertex))
                {
                    vertsProcessed.Add(edge.EndVertex);
                    m_vertChain1.Add(edge.EndVertex);
                }
            }
            foreach (IwPolyEdge edge in m_EdgeList2)
            {
                if (!vertsProcessed.Contains(edge.StartVertex))
                {
                    vertsProcessed.Add(edge.StartVertex);
                    m_vertChain2.Add(edge.StartVertex);
                }
                if (!vertsProcessed.Contains(edge.EndVertex))
                {
                    vertsProcessed.Add(edge.EndVertex);
                    m_vertChain2.Add(edge.EndVertex);
                }
            }
            // Reversing makes chain 2 run in the opposite direction to chain 1 before the vertices
            // are paired by index.
            m_vertChain2.ReverseArray();

            IwVector3d point1 = m_vertChain1[0].Point;
            int minDistIndex = 99999999;
            // The starting distance is larger than any expected gap between two vertices, so the
            // first vertex checked replaces it. Ties keep the earlier index because the test is
            // strictly less than.
            double distance = 1.7976931348623158e+307;

            int count = m_vertChain2.Size;
            for (int i = 0; i < count; i++)
            {
                IwPolyVertex vert = m_vertChain2[i];
                double newDist = point1.DistanceBetween(vert.Point);
                if (newDist < distance)
                {
                    distance = newDist;
                    minDistIndex = i;
                }
            }
            // Example: if chain 2's vertex at index 2 is nearest to chain 1's first vertex, the
            // chain is rotated by 2; an index of 0 needs no rotation.
            if (minDistIndex != 0)
            {
                m_vertChain2.RotateArray(minDistIndex);
            }


            // Only as many pairs as the shorter chain has are glued. With 5 and 4 vertices,
            // indexes 0 to 3 are glued and chain 1's last vertex keeps its position.
            counter = m_vertChain1.Size > m_vertChain2.Size ? m_vertChain2.Size : m_vertChain1.Size;
            for (int i = 0; i < counter; i++)
            {
                IwPolyVertex vertex1 = m_vertChain1[i];
                IwPolyVertex vertex2 = m_vertChain2[i];
                // Both vertices move to their midpoint before gluing; for example, (0,0,0) and
                // (2,0,2) both become (1,0,1).
                IwVector3d newPnt = vertex1.Point + vertex2.Point;
                newPnt /= 2;
                vertex1.Point = newPnt;
                vertex2.Point = newPnt;
                polyBrep.GlueVertices(vertex1, vertex2, null, null);
            }

            for (int i = 0; i < m_EdgeList2.Size; i++)
            {
                // An edge of a face that the gluing squeezed away (two of its sides glued) is gone.
                if (m_EdgeList2[i].IsDisposed)
                    continue;
                IwTArray<IwPolyEdge> m_edgelist = new IwTArray<IwPolyEdge>();
                IwPolyVertex TempVert1 = m_EdgeList2[i].StartVertex;
                IwPolyVertex TempVert2 = m_EdgeList2[i].EndVertex;
                // Collects every edge running between the two endpoints of this edge, to count how
                // many edges join them after gluing.
                TempVert1.FindPolyEdgesBetween(TempVert2, m_edgelist);

                // When exactly four edges join the two vertices, the whole PolyBrep is sewn at its
                // own tolerance; this can run once for each such edge in list 2.
                if (m_edgelist.Size == 4)
                {
                    polyBrep.Sew(polyBrep.Tolerance, true, false, true, out int firstCount, out int secondCount, false, true, null, true);
                }
            }

            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
        #endregion
    }
}
