/*
 * Weights a mesh edge by the angle in degrees between the normals of its two faces, so that a
 * sorted collection of these weights lists the smallest bends first. A lamina edge, or one whose
 * faces bend more than 100 degrees apart, keeps a near-maximum sentinel weight that places it
 * after every real angle.
 */
namespace Adjacency
{
    using Teltazo.SolidsSharp.Polygon;
    using System;

    internal sealed class EdgeAngleWeight : IComparable<EdgeAngleWeight>
    {
        private double edgeWeight;
        private IwPolyEdge edge;

        internal EdgeAngleWeight(IwPolyEdge edge)
        {
            this.Edge = edge;
            // The sentinel stays for lamina edges, which have no radial face to measure against.
            this.EdgeWeight = 1.7976931348623158E+307;
            if (!edge.IsLamina())
            {
                IwPolyEdge radial = edge.Radial;
                double angle = edge.PolyFace.GetNormal(true).AngleBetweenInDegrees(radial.PolyFace.GetNormal(true));
                if (angle <= 100.0)
                {
                    this.EdgeWeight = angle;
                }
                else
                {
                    this.EdgeWeight = 1.7976931348623158E+307;
                }
            }
        }

        public int CompareTo(EdgeAngleWeight that)
        {
            int num;
            double edgeWeight = this.EdgeWeight;
            num = edgeWeight.CompareTo(that.EdgeWeight);
            // Equal weights, such as two sentinels, fall back to node number, so two edges tie
            // only when their node numbers also match.
            if (num == 0)
            {
                int nodeNumber = this.Edge.NodeNumber;
                num = nodeNumber.CompareTo(that.Edge.NodeNumber);
            }
            return num;
        }

        internal double EdgeWeight
        {
            get
            {
                return this.edgeWeight;
            }
            set
            {
                this.edgeWeight = value;
            }
        }

        internal IwPolyEdge Edge
        {
            get
            {
                return this.edge;
            }
            set
            {
                this.edge = value;
            }
        }
    }
}
