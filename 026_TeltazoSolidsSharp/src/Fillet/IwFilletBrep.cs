/*
 * Lets fillet edges and vertices be added, and fillet edges removed, through the base brep's edge
 * and vertex list helpers; editing is switched on at construction.
 */
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Fillet
{
    public class IwFilletBrep : IwBrep
    {
        public IwFilletBrep ()
        {
            EditingEnabled = true;
        }

        public void AddEdge(IwFilletEdge pFilletEdge)
        {
            AddToEdgeListHead(pFilletEdge);
        }

        public void RemoveEdge(IwFilletEdge pFilletEdge)
        {
            RemoveFromEdgeListHead(pFilletEdge);
        }

        public void AddVertex(IwFilletVertex pFilletVertex)
        {
            AddToVertexListHead(pFilletVertex);
        }
    }
}
