/*
 * Three static helpers collect the distinct neighbours of a topology selection: the edges of a set
 * of faces, the vertices of a set of faces, and the faces of a set of edges. Each helper creates
 * an empty result array and wraps it in an IwHashArray. For each input element it refills one
 * reused scratch array and sends every entry through the hash array's AddUnique, then returns the
 * result array. An empty input gives an empty array, and a null input throws when foreach
 * enumerates it.
 */
using System.CodeDom;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.BrepModeler
{
    public class IwNurbsModelerFunctions
    {
        public static IwTArray<IwEdge> GetEdgesOfFaces(IwTArray<IwFace> faces)
        {
            IwTArray<IwEdge> edgesToDelete = new IwTArray<IwEdge>();
            IwHashArray<IwEdge> topEdgesToDelete = new IwHashArray<IwEdge>(edgesToDelete, 20);

            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            foreach (IwFace face in faces)
            {
                face.GetEdges(edges);
                foreach (IwEdge edge in edges)
                {
                    topEdgesToDelete.AddUnique(edge);
                }
            }

            // The result array is filled only through the hash array built over it; nothing here
            // adds to it directly.
            return edgesToDelete;
        }

        public static IwTArray<IwVertex> GetVerticesOfFaces(IwTArray<IwFace> faces)
        {
            IwTArray<IwVertex> verticesToDelete = new IwTArray<IwVertex>();
            IwHashArray<IwVertex> hashVerticesToDelete = new IwHashArray<IwVertex>(verticesToDelete, 20);

            IwTArray<IwVertex> verts = new IwTArray<IwVertex>();
            foreach (IwFace face in faces)
            {
                face.GetVertices(verts);
                foreach (IwVertex vert in verts)
                {
                    hashVerticesToDelete.AddUnique(vert);
                }
            }

            return verticesToDelete;
        }

        public static IwTArray<IwFace> GetFacesOfEdges(IwTArray<IwEdge> edges)
        {
            IwTArray<IwFace> facesToDelete = new IwTArray<IwFace>();
            IwHashArray<IwFace> topfacesToDelete = new IwHashArray<IwFace>(facesToDelete, 20);

            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            foreach (var edge in edges)
            {
                edge.GetFaces(faces);
                foreach (IwFace face in faces)
                {
                    topfacesToDelete.AddUnique(face);
                }
            }

            return facesToDelete;
        }
    }
}
