/*
 * Maps each vertex of a polygonal brep to a record of its valence and boundary distance, rebuilt
 * from scratch on every ComputeMeshVerticesInfo call.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.BrepOperations.IwQuadMeshTopoCleanup
{
    class VertexInformationDictionary : Dictionary<IwPolyVertex, VertexInformation>
    {
        public void ComputeMeshVerticesInfo(IwPolyBrep polyBrep)
        {
            // Clearing first drops entries from an earlier mesh; without it, Add would throw on
            // any vertex already present.
            Clear();
            IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(allVertices);
            foreach (IwPolyVertex vertex in allVertices)
            {
                var valence = vertex.ComputeValence();
                int dist = vertex.GetTopologicalDistanceFromBoundary(null);
                var vertexInfo = new VertexInformation(vertex, valence, dist);
                Add(vertex, vertexInfo);
            }
        }
    }
}
