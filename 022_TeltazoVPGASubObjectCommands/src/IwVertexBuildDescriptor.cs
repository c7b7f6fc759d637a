/*
 * Describes how to obtain one vertex: by its id, by splitting an edge at a point, or as a new
 * standalone vertex at that point. The resulting id is cached in the descriptor.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public struct IwVertexBuildDescriptor
    {
        public IwVector3d Point { get; set; }
        public int Edge { get; set; }
        public int Vertex { get; set; }

        public IwPolyVertex GetOrBuildVertex(IwPolyBrep polyBrep, IwPolyModelingOperation operation)
        {
            // A nonzero id counts as set, and Vertex is checked first, so a vertex that is already
            // known is returned without changing the brep.
            if (Vertex != 0)
            {
                return polyBrep.IDMappersGetPolyVertex(Vertex);
            }
            
            if (Edge != 0)
            {
                double param1, param2;
                var edgeToSplit = polyBrep.IDMappersGetPolyEdge(Edge);
                edgeToSplit.DropPoint(Point, out param1, out param2);

                IwPolyEdge lowerHalf;
                IwPolyVertex newVertex;

                operation.MakeVertexSplitEdge(polyBrep, edgeToSplit, param1, out lowerHalf, out newVertex, false);
                // Storing the id makes a repeat call return the same vertex. Because this is a
                // struct, the store reaches only the instance the call was made on.
                Vertex = newVertex.UniqueId;
                return newVertex;
            }

            IwPolyVertex polyVertex;
            operation.MakeStandaloneVertex(polyBrep, Point, out polyVertex);
            Vertex = polyVertex.UniqueId;
            return polyVertex;
        }

        /// <summary>
        /// This also returns true after GetOrBuildVertex has built a standalone vertex, because
        /// that sets Vertex.
        /// </summary>
        public bool IsSnapped()
        {
            return Edge != 0 || Vertex != 0;
        }
    }
}
