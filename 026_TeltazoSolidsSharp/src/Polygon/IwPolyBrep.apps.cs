using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep
    {
        /// <summary>
        /// Sew without keeping triangles and without the face degeneracy check.
        /// </summary>
        public void Sew(double dTolerance, bool bManifoldSewing, bool bEnableEdgeSplitting, bool bTryTopologySewingFirst, out int rlNumberEdgesSewn, out int rlNumberLaminaRemaining)
        {
            Sew(dTolerance, bManifoldSewing, bEnableEdgeSplitting, bTryTopologySewingFirst, out rlNumberEdgesSewn, out rlNumberLaminaRemaining, false, false);
        }

        /// <summary>
        /// SmoothVertices that after each pass puts every moved (non-lamina) vertex back onto the
        /// closest point of optMesh, when given.
        /// </summary>
        public void SmoothVertices(IwTArray<IwPolyVertex> vertices, IwSurface optSurface, int smoothingPasses, double stepSize, Teltazo.SolidsSharp.Mesh.IwMesh optMesh)
        {
            for (int pass = 0; pass < smoothingPasses; pass++)
            {
                SmoothVertices(vertices, optSurface, 1, stepSize);
                if (optMesh == null)
                    continue;
                foreach (IwPolyVertex vertex in vertices)
                {
                    if (vertex.IsLaminaVertex())
                        continue;
                    optMesh.ClosestPoint(vertex.Point, Tolerance, out bool found, out IwVector3d closest);
                    if (found)
                        vertex.Point = closest;
                }
            }
        }

        /// <summary>
        /// Splits the vertices of the faces into those on a boundary edge of the faces and the rest.
        /// </summary>
        public static void FindInteriorAndBoundaryVerticesOfFaces(IEnumerable<IwPolyFace> faces, HashSet<IwPolyVertex> interiorVertices, HashSet<IwPolyVertex> boundaryVertices)
        {
            IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();
            FindInteriorAndBoundaryEdgesOfFaces(faces, interiorEdges, boundaryEdges);
            foreach (IwPolyEdge edge in boundaryEdges)
            {
                boundaryVertices.Add(edge.StartVertex);
                boundaryVertices.Add(edge.EndVertex);
            }
            foreach (IwPolyEdge edge in interiorEdges)
            {
                if (!boundaryVertices.Contains(edge.StartVertex))
                    interiorVertices.Add(edge.StartVertex);
            }
        }

        /// <summary>
        /// The faces within numRings vertex-rings around the faces, not counting the faces themselves.
        /// </summary>
        public static HashSet<IwPolyFace> GetAdjacentFaceRings(IEnumerable<IwPolyFace> faces, int numRings)
        {
            HashSet<IwPolyFace> inside = new HashSet<IwPolyFace>(faces);
            HashSet<IwPolyFace> result = new HashSet<IwPolyFace>();
            IEnumerable<IwPolyFace> front = inside;
            IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
            for (int ring = 0; ring < numRings; ring++)
            {
                List<IwPolyFace> next = new List<IwPolyFace>();
                foreach (IwPolyVertex vertex in GetVerticesOfFaces(front))
                {
                    vertex.GetPolyFaces(vertexFaces);
                    foreach (IwPolyFace face in vertexFaces)
                    {
                        if (!inside.Contains(face) && result.Add(face))
                            next.Add(face);
                    }
                }
                if (next.Count == 0)
                    break;
                front = next;
            }
            return result;
        }

        /// <summary>
        /// A copy made through IwPolyBrepData (the stored form), so its vertices, edges and faces
        /// come in the same order as this one's. Attributes are not copied.
        /// </summary>
        public IwPolyBrep CopyWithPolyBrepData()
        {
            IwPolyBrepData data = new IwPolyBrepData();
            data.FromPolyBrep(this, new IwTArray<IwAttribute>());
            IwPolyBrep copy = new IwPolyBrep(Tolerance);
            copy.MakeTopologyFromData(data, new IwTArray<IwAttribute>());
            copy.IDMappersGenerateUsingExistingUniqueIDs();
            return copy;
        }
    }
}
