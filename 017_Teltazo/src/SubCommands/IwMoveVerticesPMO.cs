/*
 * Holds vertex displacements keyed by an edge that starts at each vertex, and applies them to a
 * poly brep as a modeling operation. Displacements can come keyed by edge or by vertex; the vertex
 * form is turned into edge keys in the constructor. Execute passes the table to MoveVertices with
 * no face list. Update calls UndoVertexMovement before moving again. Only ConstrainedMove is
 * persisted.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands

{
    [Serializable]
    [PersistedContract("psiw.subcommands.iwmoveverticespmo", 1)]
    public class IwMoveVerticesPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Not serialized, so the movements live only in memory; the vertex-keyed constructor picks
        /// one starting edge of each vertex as its key.
        /// </summary>
        [NonSerialized]
        public Dictionary<IwPolyEdge, IwVector3d>? m_vertexMovements;

        [PersistedField(1)]
        public bool ConstrainedMove;

        public IwMoveVerticesPMO()
        {

        }

        public IwMoveVerticesPMO(Dictionary<IwPolyEdge, IwVector3d>? vertexMovements, bool constrainedMove = false)
        {
            ConstrainedMove = constrainedMove;
            // The caller's dictionary is copied, so later edits by the caller don't change the
            // recorded movements; null stays null.
            if (vertexMovements != null)
                m_vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>(vertexMovements);
            else
                m_vertexMovements = null;
        }

        public IwMoveVerticesPMO(Dictionary<IwPolyVertex, IwVector3d> vertexMovements, bool constrainedMove = false)
        {
            ConstrainedMove = constrainedMove;
            m_vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();

            IwTArray<IwPolyEdge> edgeHolder = new();

            foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in vertexMovements)
            {
                IwPolyVertex vertex = kvp.Key;
                IwPolyEdge? edge = null;
                // edgeHolder is reused for every vertex; the first starting edge that is not a
                // wire edge becomes the key for that vertex's displacement.
                vertex.GetStartingPolyEdges(edgeHolder);
                foreach(IwPolyEdge vedge in edgeHolder)
                {
                    if(vedge.IsWire() == false)
                    {
                        edge = vedge;
                        break;
                    }
                }
                // If a vertex has only wire edges, it is skipped and conversion goes on
                // with the remaining vertices.
                if(edge == null)
                {
                    continue;
                }
                m_vertexMovements.Add(edge, kvp.Value);
            }
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            MoveVertices(m_vertexMovements, null, ConstrainedMove);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            // UndoVertexMovement runs before MoveVertices, so Update moves again after undoing the
            // earlier movement rather than stacking a second move on the first.
            UndoVertexMovement(polyBrep);
            MoveVertices(m_vertexMovements, null, ConstrainedMove);
            return IwModelerErrorCodes.Success;
        }
    }
}
