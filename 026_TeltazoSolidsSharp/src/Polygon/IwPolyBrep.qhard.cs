using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep
    {
        /// <summary>
        /// Verify that an edge can be made from vertex1 to vertex2 through a face they share, with
        /// the corner sectors measured about the given normals (normal1 at vertex1, normal2 at
        /// vertex2) instead of the face plane, as suits a face lying on a curved mesh.
        /// </summary>
        /// <param name="startVertexEdge">Edge of the face starting at vertex1 whose corner takes the new edge (returned).</param>
        /// <param name="endVertexEdge">Edge of the same face starting at vertex2 whose corner takes the new edge (returned).</param>
        /// <returns>Whether the edge can be made.</returns>
        public bool CanMakeEdgeBetweenVerticesWithNormals(IwPolyVertex vertex1, IwPolyVertex vertex2, IwVector3d normal1, IwVector3d normal2,
            out IwPolyEdge startVertexEdge, out IwPolyEdge endVertexEdge)
        {
            startVertexEdge = null;
            endVertexEdge = null;
            if (vertex1 == vertex2)
                return false;
            IwVector3d line = vertex2.Point - vertex1.Point;
            IwTArray<IwPolyEdge> starting1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> starting2 = new IwTArray<IwPolyEdge>();
            vertex1.GetStartingPolyEdges(starting1);
            vertex2.GetStartingPolyEdges(starting2);
            foreach (IwPolyEdge e1 in starting1)
            {
                if (e1.PolyFace == null || !IsInsideCorner(e1, line, normal1))
                    continue;
                foreach (IwPolyEdge e2 in starting2)
                {
                    if (e2.PolyFace == e1.PolyFace && IsInsideCorner(e2, -line, normal2))
                    {
                        startVertexEdge = e1;
                        endVertexEdge = e2;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True if the direction lies strictly inside the face corner at the start of the edge,
        /// measured counterclockwise about the normal from the edge to the reversed previous edge.
        /// </summary>
        private static bool IsInsideCorner(IwPolyEdge edge, IwVector3d direction, IwVector3d normal)
        {
            if (normal.LengthSquared() < 1e-24)
                return false;
            IwVector3d along = edge.CCWVector.ProjectToPlane(normal);
            IwVector3d back = edge.CWPolyEdge.CWVector.ProjectToPlane(normal);
            IwVector3d dir = direction.ProjectToPlane(normal);
            if (along.IsZeroVector() || back.IsZeroVector() || dir.IsZeroVector())
                return false;
            double toDir = normal.CCWPositiveAngleBetweenInDegrees(along, dir);
            return toDir > 0.0 && toDir < normal.CCWPositiveAngleBetweenInDegrees(along, back);
        }
    }
}
