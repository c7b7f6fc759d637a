/*
 * Represents one directed side of a mesh edge that belongs to a single face, and walks the mesh's
 * face loops and vertex adjacency to answer boundary and angle questions. Each edge stores indices
 * into IwMesh tables rather than object references: its own slot, its face, its start and end
 * vertices, the next edge CCW around the face, and the radial partner on the face across the edge.
 * Because of this, every query takes the mesh as an argument. The lamina test drives the boundary
 * walks and the binormal angle, and GetCWEdge drives the interior angle and the previous-boundary
 * search.
 */
using System.Linq;
using System.Text;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    public class IwMeshEdge
    {
        // mesh edges each reference a single face. They are oriented CCW around the face.
        public int meshEdgeIndex = -1; // to self in mesh edge table

        public int faceIndex = -1; // to face in mesh

        // face edge iteration:
        public int ccwEdgeIndex = -1; // mesh edge index to CCW adjacent edge

        /// <summary>
        /// Stays -1 until the edge is paired. A value of -1, or the edge's own index, makes
        /// IsLamina true, meaning there is no usable face across this edge.
        /// </summary>
        public int radialEdgeIndex = -1; // to edge at other side of face

        public int startVertex = -1; // mesh vertex index to startVertex 
        public int endVertex = -1; // mesh vertex index to endVertex
        /// <summary>
        /// Stored from the constructor and printed by ToString. Nothing else in this class reads
        /// it.
        /// </summary>
        public int nextEdgeAtVertex = -1;

        /// <summary>
        /// Reset to false by the constructor and not read anywhere in this class.
        /// </summary>
        public bool nonManifold = false;


        public IwMeshEdge(IwMesh meshPtr, int myIndex, int faceIdx, int ccwEdgeIdx, int startV, int endV, int nextEdgeAtV)
        {
            meshEdgeIndex = myIndex;
            faceIndex = faceIdx;
            ccwEdgeIndex = ccwEdgeIdx;
            radialEdgeIndex = -1;
            startVertex = startV;
            endVertex = endV;
            nextEdgeAtVertex = nextEdgeAtV;
            nonManifold = false;
        }

        public bool IsLamina()
        {
            if (radialEdgeIndex == -1)
                return true;
            if (radialEdgeIndex == meshEdgeIndex) // indicates face hole
                return true;
            return false;
        }

        /// <summary>
        /// Returns 0 when there is no partner face or when either binormal is degenerate (squared
        /// length under 1e-24, so length under 1e-12). A 0 therefore also means the angle could not
        /// be measured. The face normals returned through f are discarded.
        /// </summary>
        public double ComputeBinormalAngle(IwMesh mesh)
        {
            if (IsLamina())
                return 0;
            IwMeshEdge radialEdge = mesh.MeshEdges[radialEdgeIndex];
            IwVector3d b1, b2, f;
            b1 = ComputeBinormal(mesh, out f);
            b2 = radialEdge.ComputeBinormal(mesh, out f);
            if (b1.LengthSquared() < 1e-24 || 
                b2.LengthSquared() < 1e-24)
                return 0;
            return b1.AngleBetweenInDegrees(b2);
        }

        /// <summary>
        /// Combines the edge vector (end minus start) with the face normal through IwVector3d's *
        /// operator and unitizes the result. The face normal is handed back so callers need not
        /// recompute it.
        /// </summary>
        public IwVector3d ComputeBinormal(IwMesh mesh, out IwVector3d faceNorm)
        {
            IwVector3d faceNormal = mesh.ComputeFaceNormal(faceIndex);
            IwVector3d binormal = (mesh.VertexPoints[endVertex] -
                mesh.VertexPoints[startVertex]) * faceNormal;
            binormal.Unitize();
            faceNorm = faceNormal;
            return binormal;
        }

        public double ComputeInteriorAngle(IwMesh mesh)
        {
            IwVector3d faceNormal = mesh.ComputeFaceNormal(faceIndex);
            if (faceNormal.LengthSquared() < 1e-24)
                return 0;
            // The CW edge comes just before this one around the face, so it ends at this edge's
            // start vertex. Reversing it (start minus end) makes both vectors leave that shared
            // vertex, giving the corner angle at startVertex measured CCW about the face normal.
            IwMeshEdge cwEdge = GetCWEdge(mesh);
            IwVector3d thisEdgeDir = mesh.VertexPoints[endVertex] -
                mesh.VertexPoints[startVertex];
            IwVector3d cwEdgeVec = mesh.VertexPoints[cwEdge.startVertex] -
                mesh.VertexPoints[cwEdge.endVertex];
            // A zero-length edge on either side has no direction, so 0 is returned instead of an
            // undefined angle.
            if (thisEdgeDir.LengthSquared() < 1e-24)
                return 0;
            if (cwEdgeVec.LengthSquared() < 1e-24)
                return 0;
            return faceNormal.CCWPositiveAngleBetweenInDegrees(thisEdgeDir, cwEdgeVec);
        }

        /// <summary>
        /// Scans the edges the mesh lists at endVertex and returns the first lamina edge, or -1 if
        /// there is none. The order of the scan depends on GetEdgeIndicesOfVertexIndex.
        /// </summary>
        public int GetNextLamina(IwMesh mesh)
        {
            IwTArray<int> edgeIndices = new IwTArray<int>();
            mesh.GetEdgeIndicesOfVertexIndex(endVertex, edgeIndices);
            foreach (int other in edgeIndices)
            {
                IwMeshEdge nextEdge = mesh.MeshEdges[other];
                if (nextEdge.IsLamina())
                    return nextEdge.meshEdgeIndex;
            }
            return -1;
        }

        /// <summary>
        /// Mirrors GetNextLamina from the start vertex. For each edge listed there it tests that
        /// edge's CW predecessor, returning the first lamina index or -1.
        /// </summary>
        public int GetPreviousLamina(IwMesh mesh)
        {
            IwTArray<int> edgeIndices = new IwTArray<int>();
            mesh.GetEdgeIndicesOfVertexIndex(startVertex, edgeIndices);
            foreach (int other in edgeIndices)
            {
                IwMeshEdge previousEdge = mesh.MeshEdges[other];
                IwMeshEdge cwEdge = previousEdge.GetCWEdge(mesh);
                if (cwEdge.IsLamina())
                    return cwEdge.meshEdgeIndex;
            }
            return -1;
        }

        /// <summary>
        /// Steps CCW n-1 times around a face of n edges, which lands on the edge just before this
        /// one. For a triangle, e0 goes to e1 and then to e2, and e2 precedes e0. This assumes the
        /// ccw links close in n steps; a count of 0 or 1 returns this edge.
        /// </summary>
        public IwMeshEdge GetCWEdge(IwMesh mesh)
        {
            int n = mesh.FaceVertexCounts[faceIndex];
            IwMeshEdge e = this;
            for (int i = 0; i < n - 1; i++)
            {
                e = mesh.MeshEdges[e.ccwEdgeIndex];
            }
            return e;
        }

        public void GetStartEnd(IwMesh mesh, out IwVector3d start, out IwVector3d end)
        {
            start = mesh.VertexPoints[startVertex];
            end = mesh.VertexPoints[endVertex];
        }

        public void Draw(IwMesh mesh)
        {
            Gfx.DrawPoint(mesh.VertexPoints[startVertex]);
            Gfx.DrawLine(mesh.VertexPoints[startVertex],
                mesh.VertexPoints[endVertex]);
        }

        /// <summary>
        /// Unlike Draw, sets the color to cyan first and calls Gfx.Show(false) after drawing.
        /// </summary>
        public void DrawAndShow(IwMesh mesh)
        {
            Gfx.Cyan();
            Gfx.DrawPoint(mesh.VertexPoints[startVertex]);
            Gfx.DrawLine(mesh.VertexPoints[startVertex],
                mesh.VertexPoints[endVertex]);
            Gfx.Show(false);
        }

        /// <summary>
        /// Formats as [face, start, end, ccw, radial, nextAtVertex], for example [3, 7, 8, 12, -1,
        /// -1] for an unpaired edge.
        /// </summary>
        public override string ToString()
        {
            StringBuilder
            sb =
            new StringBuilder();
            sb.Append("[");

            sb.Append(faceIndex);

            sb.Append(", ");

            sb.Append(startVertex);

            sb.Append(", ");

            sb.Append(endVertex);

            sb.Append(", ");

            sb.Append(ccwEdgeIndex);

            sb.Append(", ");

            sb.Append(radialEdgeIndex);

            sb.Append(", ");

            sb.Append(nextEdgeAtVertex);

            sb.Append("]");

            return (sb.ToString());
        }

    }
}
