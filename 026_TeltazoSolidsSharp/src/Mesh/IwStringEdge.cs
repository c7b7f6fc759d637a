/*
 * Records a two-vertex edge on a mesh, and the constructor registers it in the mesh's per-vertex
 * lookup and its global list, so creating one changes the mesh. Later queries read the endpoint
 * positions from mesh.VertexPoints by index.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    public class IwStringEdge
    {
        public int m_edgeType = -1;
        public int m_startVertex = -1;
        public int m_endVertex = -1;

        public IwStringEdge(IwMesh mesh, int edgeType, int startVertex, int endVertex)
        {
            // Called before VertexToStringEdges is indexed so that table is ready. The per-vertex
            // lists are then created lazily with capacity 2.
            mesh.InitializeVertToStringEdges();

            m_edgeType = edgeType;
            m_startVertex = startVertex;
            m_endVertex = endVertex;
            IwTArray<IwTArray<IwStringEdge>> vToSE = mesh.VertexToStringEdges;
            // make sure indexing array has its arrays in place
            if (vToSE[startVertex] == null)
                vToSE[startVertex] = new IwTArray<IwStringEdge>(2);
            if (vToSE[endVertex] == null)
                vToSE[endVertex] = new IwTArray<IwStringEdge>(2);

            // Registered under both endpoints, so each vertex's list holds every string edge
            // touching it. An edge whose start equals its end is added twice to one list.
            vToSE[startVertex].Add(this);
            vToSE[endVertex].Add(this);

            if (mesh.StringEdges == null)
                mesh.StringEdges = new IwTArray<IwStringEdge>();
            mesh.StringEdges.Add(this);
        }
        
        public int OtherVertex(int oneVertexOnEdge)
        {
            // Asserts and returns -1 when the given vertex is not an endpoint.
            if (oneVertexOnEdge == m_startVertex)
                return m_endVertex;
            if (oneVertexOnEdge == m_endVertex)
                return m_startVertex;
            IwAssert.Fails();
            return -1;
        }

        /// <summary>
        /// Computes start + t*(end - start): t=0 gives the start point, t=1 the end and t=0.5 the
        /// midpoint. The parameter is not clamped, so values outside 0..1 extrapolate along the
        /// line.
        /// </summary>
        public IwVector3d EvaluatePoint(double normalizeParameter, IwMesh mesh)
        {
            IwVector3d sp = mesh.VertexPoints[m_startVertex];
            IwVector3d ep = mesh.VertexPoints[m_endVertex];
            IwVector3d pt = sp;
            IwVector3d w = ep - sp;
            pt += normalizeParameter * w;
            return pt;
        }

        public void Draw(IwMesh mesh)
        {
            Gfx.DrawPoint(mesh.VertexPoints[m_startVertex]);
            Gfx.DrawLine(mesh.VertexPoints[m_startVertex],
                mesh.VertexPoints[m_endVertex]);
        }
    }
}
