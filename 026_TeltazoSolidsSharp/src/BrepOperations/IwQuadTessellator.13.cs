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
        /// The offset from the node's start vertex into its face for a new row vertex: the node's
        /// edge direction turned counter-clockwise about the face normal by fraction times the node
        /// angle (for example 0.5 at a 180 degree side gives the perpendicular, 1/3 and 1/2 at a
        /// 270 degree corner give 90 and 135 degrees), as long as the desired length there.
        /// </summary>
        private IwVector3d FindConnectionAtVertex(IwPavingNode node, double fraction)
        {
            IwPolyEdge edge = node.PolyEdge;
            IwVector3d ccwVector = edge.CCWVector;
            IwVector3d cwVector = edge.CWPolyEdge.CWVector;
            IwVector3d normal = edge.PolyFace.GetNormal(false);
            IwVector3d direction;
            if (normal.Length() > 1e-12)
            {
                double angle = normal.CCWPositiveAngleBetweenInDegrees(ccwVector, cwVector);
                IwAxis2Placement rotation = new IwAxis2Placement(false);
                rotation.RotateAboutAxisDegrees(fraction * angle, normal);
                direction = rotation.TransformVector(ccwVector);
            }
            else
            {
                // Without a face orientation the two edge directions are simply blended.
                direction = (1.0 - fraction) * ccwVector + fraction * cwVector;
            }
            direction.Unitize();
            // The desired length is a 3D length; edges may live in parameter space, so it is
            // scaled by the ratio of the edge's own length to its 3D length.
            double length3d = GetEdgeVector(edge).Length();
            double scale = length3d > 1e-12 ? ccwVector.Length() / length3d : 1.0;
            return direction * (ComputeDesiredLength(edge.StartVertex) * scale);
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
