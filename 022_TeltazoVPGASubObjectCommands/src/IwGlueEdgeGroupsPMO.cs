using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Glues two edge groups by pairing their vertices in loop order, moving each pair to its
    /// midpoint and merging them.
    /// </summary>
    [Serializable]
    public class IwGlueEdgeGroupsPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        private IwTArray<IwPolyEdge> m_EdgeList1;

        [NonSerialized]
        private IwTArray<IwPolyEdge> m_EdgeList2;

        public IwGlueEdgeGroupsPMO(IwTArray<IwPolyEdge> edgeList1, IwTArray<IwPolyEdge> edgeList2)
        {
            m_EdgeList1 = new IwTArray<IwPolyEdge>(edgeList1); //edges that are to be glued
            m_EdgeList2 = new IwTArray<IwPolyEdge>(edgeList2);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            WritePolyBrepToUndoStream(polyBrep);
            UndoDisabled = true;
            //sort m_EdgeList1 and 2 to be in loop order for gluing, otherwise they can seems to glue to edge which turns into a mess with overlapping geometry.
            SortEdgesIntoLoop(m_EdgeList1);
            SortEdgesIntoLoop(m_EdgeList2);


            int numOfPairsToGlue;
            // The shorter list sets the count; surplus edges on the longer side stay unglued.
            if (m_EdgeList1.Size <= m_EdgeList2.Size)
                numOfPairsToGlue = m_EdgeList1.Size;
            else
                numOfPairsToGlue = m_EdgeList2.Size;

            IwTArray<IwPolyVertex> edgeList1VerticesInOrder = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> edgeList2VerticesInOrder = new IwTArray<IwPolyVertex>();
            //Add vertices from edge list to a new poly vertex list in same order.
            HashSet<IwPolyVertex> listOfVertices = new HashSet<IwPolyVertex>();
            //start with the first list collecting it's vertices in order from edge loop.
            foreach (IwPolyEdge polyEdge in m_EdgeList1)
            {
                // The shared set lets each vertex appear once; vertices already taken by list 1
                // are left out of list 2, so edges common to both groups are not glued to
                // themselves.
                if (!listOfVertices.Contains(polyEdge.StartVertex))
                {
                    listOfVertices.Add(polyEdge.StartVertex);
                    edgeList1VerticesInOrder.Add(polyEdge.StartVertex);
                }
                if (!listOfVertices.Contains(polyEdge.EndVertex))
                {
                    listOfVertices.Add(polyEdge.EndVertex);
                    edgeList1VerticesInOrder.Add(polyEdge.EndVertex);
                }
            }

            foreach (IwPolyEdge polyEdge in m_EdgeList2)
            {
                if (!listOfVertices.Contains(polyEdge.StartVertex))
                {
                    listOfVertices.Add(polyEdge.StartVertex);
                    edgeList2VerticesInOrder.Add(polyEdge.StartVertex);
                }
                if (!listOfVertices.Contains(polyEdge.EndVertex))
                {
                    listOfVertices.Add(polyEdge.EndVertex);
                    edgeList2VerticesInOrder.Add(polyEdge.EndVertex);
                }
            }
            //reverse the order on this one
            edgeList2VerticesInOrder.ReverseArray();

            //find the vertex in the edge2 list that is closest to the first vertex in edge one list.

            IwVector3d edge1Vertex = edgeList1VerticesInOrder[0].Point; 

            // Sentinel values are replaced on the first pass whenever list 2 has at least one
            // vertex.
            int edge2StartVertexIndex = 99999999;
            double distance = 1.7976931348623158e+307;

            for (int i = 0; i < edgeList2VerticesInOrder.Size; i++)
            {
                IwPolyVertex polyVertex = edgeList2VerticesInOrder[i];
                double tmpDistance = edge1Vertex.DistanceBetween(polyVertex.Point);
                if (tmpDistance < distance)
                {
                    distance = tmpDistance;
                    edge2StartVertexIndex = i;
                }
            }
            //if needed rotate list 2 so its first vertex is the closes it can to the first vertex for edge list 1.
            if (edge2StartVertexIndex != 0)
                edgeList2VerticesInOrder.RotateArray(edge2StartVertexIndex);

            
            //pair up these verticies and glue them together.
            numOfPairsToGlue = edgeList1VerticesInOrder.Size > edgeList2VerticesInOrder.Size ? edgeList2VerticesInOrder.Size : edgeList1VerticesInOrder.Size;
            // The shorter vertex list bounds the pairing; for loops of 4 and 6 vertices only 4
            // pairs are glued.
            for (int i = 0; i < numOfPairsToGlue; i++)
            {
                IwPolyVertex vertex1 = edgeList1VerticesInOrder[i];
                IwPolyVertex vertex2 = edgeList2VerticesInOrder[i];
                // Both vertices move to their midpoint before gluing, so each side shifts by half
                // the gap.
                IwVector3d pivot = (vertex1.Point + vertex2.Point)/2;
                vertex1.Point = pivot;
                vertex2.Point = pivot;
                polyBrep.GlueVertices(vertex1, vertex2, null, null);
            }
            for (int i = 0; i < m_EdgeList2.Size; i++) // The vertices of the edges should be reusable if they become part of a wire.
            {
                IwTArray<IwPolyEdge> polyEdgesBetweenBothVnertices = new IwTArray<IwPolyEdge>();

                IwPolyVertex vertex1 = m_EdgeList2[i].StartVertex;
                IwPolyVertex vertex2 = m_EdgeList2[i].EndVertex;
                vertex1.FindPolyEdgesBetween(vertex2, polyEdgesBetweenBothVnertices);
                // Four edges between one vertex pair mark the spot where gluing left coincident
                // edges, which a sew then merges.
                if (polyEdgesBetweenBothVnertices.Size == 4)
                {
                    int numOfSewRemovedFaces;
                    int numOfSewRemovedEdges; ;
                    polyBrep.Sew(polyBrep.Tolerance, true, false, true, out numOfSewRemovedFaces, out numOfSewRemovedEdges, false, true, null, true);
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
    }
}
