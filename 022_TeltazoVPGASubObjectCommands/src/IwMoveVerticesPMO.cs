/*
 * Moves mesh vertices by given vectors through the base class MoveVertices, with each movement
 * keyed by a poly edge rather than by the vertex. One constructor copies an edge-keyed map as
 * given. The other converts a vertex-keyed map by picking, for each vertex, its first starting
 * edge that is not a wire. Update calls UndoVertexMovement and then applies the stored movements
 * again.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class IwMoveVerticesPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Not serialized, so it is null after deserialization, and also when the first constructor
        /// receives null.
        /// </summary>
        [NonSerialized()]
        public Dictionary<IwPolyEdge, IwVector3d> m_vertexMovements;
        public bool ConstrainedMove;

        public IwMoveVerticesPMO(Dictionary<IwPolyEdge, IwVector3d> vertexMovements, bool constrainedMove =false)
        {
            ConstrainedMove = constrainedMove;
            if (vertexMovements == null)
            {
                m_vertexMovements = null ;
            }
            else
            {
                m_vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>(vertexMovements);
            }
        }

        public IwMoveVerticesPMO(Dictionary<IwPolyVertex, IwVector3d> vertexMovements, bool constrainedMove = false)
        {
            ConstrainedMove = constrainedMove;
            m_vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();

            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            foreach (KeyValuePair< IwPolyVertex, IwVector3d> pair in vertexMovements)
            {
                IwPolyVertex vertex = pair.Key;
                IwPolyEdge validEdge = null;

                vertex.GetStartingPolyEdges(startingPolyEdges);
                
                //The PMO only accepts edge keys and they can't be wires
                foreach (IwPolyEdge edge in startingPolyEdges)
                {
                    if (!edge.IsWire())
                    {
                        validEdge = edge;
                        break;
                    }
                }

                //No valid edge, can't execute the PMO (starting edge of the vertex must be on the mesh

                if (validEdge == null)
                {
                    // Returns from the constructor at the first vertex with no non-wire starting
                    // edge, keeping only the pairs already added. For example, if the second of
                    // three vertices in enumeration order has only wire edges, the map holds just
                    // the first.
                    return;
                }

                // Dictionary.Add throws ArgumentException if the chosen edge is already a key.
                m_vertexMovements.Add(validEdge, pair.Value);
            }
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            MoveVertices(m_vertexMovements, null, ConstrainedMove);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            UndoVertexMovement(polyBrep);
            MoveVertices(m_vertexMovements, null, ConstrainedMove);
            return IwModelerErrorCodes.Success;
        }
    }
}
