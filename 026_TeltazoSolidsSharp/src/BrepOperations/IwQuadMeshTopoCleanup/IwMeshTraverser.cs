using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.BrepOperations.IwQuadMeshTopoCleanup
{
    /// <summary>
    /// Walks mesh elements to gather the ones they touch.
    /// </summary>
    internal static class IwMeshTraverser
    {
        /// <summary>
        /// Resets vertices and fills it with the start and end vertices of the edges, each once, in
        /// the order first met.
        /// </summary>
        public static void CollectPolyVertices(IwTArray<IwPolyEdge> polyEdges, IwTArray<IwPolyVertex> vertices)
        {
            vertices.ReSet();
            HashSet<IwPolyVertex> seen = new HashSet<IwPolyVertex>();
            foreach (IwPolyEdge edge in polyEdges)
            {
                if (edge.StartVertex != null && seen.Add(edge.StartVertex))
                    vertices.Add(edge.StartVertex);
                if (edge.EndVertex != null && seen.Add(edge.EndVertex))
                    vertices.Add(edge.EndVertex);
            }
        }
    }
}
