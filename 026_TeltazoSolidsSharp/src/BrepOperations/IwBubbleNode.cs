/*
 * Links a point of the bubble-wrap process to a new vertex on the executive's outer polygon face.
 * The constructor adds a single-vertex loop at the UV point, keeps the 3D point and radius, and
 * registers the node in the executive's vertex-to-node map, so the vertex can be traced back to
 * its node. A static counter shared by all nodes numbers them.
 */
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using System.IO.Compression;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public class IwBubbleNode
    {
        public int NodeNumber { get; set; }
        public IwBubbleWrapExecutive Exec { get; set; }
        public IwPolyVertex Vertex { get; set; }
        public IwVector3d Point3D { get; set; }
        /// <summary>
        /// This is rebuilt from the vertex on every read, so it follows the vertex's stored
        /// position rather than the uvPoint passed to the constructor.
        /// </summary>
        public IwVector2d UVPoint => new IwVector2d(Vertex.Point.x, Vertex.Point.y);
        public bool InvalidNode { get; set; }
        public double NodeRadius { get; set; }

        public IwBubbleNode(IwBubbleWrapExecutive exec, double nodeRadius, IwVector3d pointIn3D, IwVector2d uvPoint)
        {
            Exec = exec;
            Point3D = pointIn3D;

            Exec.OuterFace.MakeSingleVertexLoop(new IwVector3d(uvPoint), Exec.Poly.Tolerance, out IwPolyVertex newVertex,
                out _, out _);

            Vertex = newVertex;

            if (Point3D.Length() < 1.0e-6 && uvPoint.Length() < 1.0e-6)
            {
                IwAssert.Fails();
            }

            // This runs after the vertex exists, because the new vertex is the key under which
            // this node is registered.
            Exec.VertexToNodeMap.Add(Vertex, this);

            NodeRadius = nodeRadius;

            m_nodeCounter++;
            NodeNumber = m_nodeCounter;
        }

        public override string ToString()
        {
            return "Bubble Node -" + NodeNumber.ToString() + " 3D = " + Point3D.ToString() +
                   " UV = " + UVPoint.ToString();
        }

        /// <summary>
        /// The counter is incremented before it is read, so with a start of 1 the first node gets
        /// number 2.
        /// </summary>
        private static int m_nodeCounter = 1;
    }
}
