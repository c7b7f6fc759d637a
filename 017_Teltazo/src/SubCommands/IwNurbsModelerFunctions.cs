/*
 * Gathers the topology next to a set of brep elements: the edges or vertices of given faces, or
 * the faces of given edges. Each method wraps its result array in an IwHashArray, asks each input
 * element for its neighbours in a scratch array, and passes every neighbour to AddUnique. The
 * returned array therefore receives elements only through that wrapper, including those reached
 * from several inputs. Empty input gives an empty array.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;


namespace Teltazo.SubCommands
{
    public class IwNurbsModelerFunctions
    {
        public static IwTArray<IwEdge> GetEdgesOfFaces(IwTArray<IwFace> faces)
        {
            IwTArray<IwEdge> iwEdges = new IwTArray<IwEdge>();
            // iwEdges is never added to directly; results reach it only through this hash wrapper,
            // which is why it is the array returned.
            IwHashArray<IwEdge> edgeHash = new IwHashArray<IwEdge>(iwEdges, 20);
            IwTArray<IwEdge> iwTArray = new IwTArray<IwEdge>();
            foreach (IwFace face in faces)
            {
                face.GetEdges(iwTArray);
                foreach (IwEdge edge in iwTArray)
                {
                    edgeHash.AddUnique(edge);
                }
            }
            return iwEdges;
        }


        public static IwTArray<IwVertex> GetVerticesOfFaces(IwTArray<IwFace> faces)
        {
            IwTArray<IwVertex> verts = new IwTArray<IwVertex>();
            IwHashArray<IwVertex> faceHash = new IwHashArray<IwVertex>(verts, 20);
            IwTArray<IwVertex> vindices = new IwTArray<IwVertex>();
            foreach (IwFace face in faces)
            {
                face.GetVertices(vindices);
                foreach (IwVertex v in vindices)
                {
                    faceHash.AddUnique(v);
                }
            }
            return verts;
        }


        public static IwTArray<IwFace> GetFacesOfEdges(IwTArray<IwEdge> edges)
        {
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            IwHashArray<IwFace> faceHash = new IwHashArray<IwFace>(faces, 20);
            IwTArray<IwFace> ifaces = new IwTArray<IwFace>();
            foreach (IwEdge edge in edges)
            {
                edge.GetFaces(ifaces);
                foreach (IwFace f in ifaces)
                {
                    faceHash.AddUnique((f));
                }
            }
            return faces;
        }


    }
}
