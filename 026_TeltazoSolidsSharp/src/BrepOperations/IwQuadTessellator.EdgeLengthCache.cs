using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>First user indices of the vertices, saved while the tessellator uses them as markers.</summary>
        private Dictionary<IwPolyVertex, int> m_savedVertexUserIndices;

        /// <summary>Backing field of TessellationMesh.</summary>
        private static bool s_bTessellationMesh;

        /// <summary>Calls of ApplyQuadRotationToQuad_P since the last reset; capped at 1000.</summary>
        private int m_iQuadRotationCallCount;

        /// <summary>
        /// Gives the new vertex the cached boundary edge length of the source vertex, so that a
        /// split edge keeps the length it was sized with.
        /// </summary>
        private void ReplaceAndClearEdgeLengthCache(IwPolyVertex source, IwPolyVertex newVertex)
        {
            SetBoundaryEdgeLength(newVertex, GetBoundaryEdgeLength(source));
        }

        /// <summary>
        /// The offset from the node's start vertex into its face for a new row vertex, as
        /// ComputeVertexDir gives it for AddUniqueConnection: the node's edge turned about the
        /// surface normal by fraction times the node's angle (AngleAtStartDeg, so 1/3 and 1/2 at a
        /// 270 degree corner give 90 and 135 degrees even after the 2/3 connection is made), stepped
        /// the desired 3D length along the surface and stopped short of the face's edges; on a
        /// surface a UV step.
        /// </summary>
        private IwVector3d FindConnectionAtVertex(IwPavingNode node, double fraction)
        {
            return ComputeVertexDir(node, fraction);
        }

        /// <summary>Moves the vertex to the point and forgets the cached lengths of its edges.</summary>
        private void ReplaceAndClearEdgeLengthCache(IwPolyVertex vertex, IwVector3d point)
        {
            vertex.Point = point;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                ClearBoundaryEdgeLength(edge);
                if (edge.Radial != null)
                    ClearBoundaryEdgeLength(edge.Radial);
            }
        }
    }
}
