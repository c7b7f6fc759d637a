/*
 * Scores a mesh edge as a candidate sharp edge: the bend between its two faces plus how far the
 * corner angle on each side strays from a right angle, with lower scores ordering first. An edge
 * keeps a near-maximum sentinel score unless it is not lamina, both corner angles lie between
 * minCornerAngle and 140 degrees, it is at least half as long as the shorter neighbour in each
 * face, and its bend does not exceed maxEdgeAngle.
 */
namespace Adjacency
{
    using Teltazo.SolidsSharp.Polygon;
    using System;

    internal sealed class SharpEdgeCandidate : IComparable<SharpEdgeCandidate>
    {
        private double edgeWeight;
        private IwPolyEdge edge;

        internal SharpEdgeCandidate(IwPolyEdge edge, double maxEdgeAngle, double minCornerAngle)
        {
            this.Edge = edge;
            this.EdgeWeight = 1.7976931348623158E+307;
            if (!edge.IsLamina())
            {
                IwPolyEdge radial = edge.Radial;
                double angle = edge.PolyFace.GetNormal(true).AngleBetweenInDegrees(radial.PolyFace.GetNormal(true));
                // num2 and num3 are the angles the library reports at the clockwise neighbour of
                // this edge in each of the two faces.
                double num2 = edge.CWPolyEdge.CalculatePositiveCCWAngleDeg();
                double num3 = radial.CWPolyEdge.CalculatePositiveCCWAngleDeg();
                if ((num2 >= minCornerAngle) && (num3 >= minCornerAngle))
                {
                    if ((num2 <= 140.0) && (num3 <= 140.0))
                    {
                        double length = edge.Length();
                        double val = Math.Min(edge.CCWPolyEdge.Length(), edge.CWPolyEdge.Length());
                        double num6 = Math.Min(radial.CCWPolyEdge.Length(), radial.CWPolyEdge.Length());
                        // Example: with an edge length of 3 and neighbours of 4 and 10 in one
                        // face, the threshold is 4 / 2 = 2, so that face passes.
                        if ((length >= (val / 2.0)) && (length >= (num6 / 2.0)))
                        {
                            // Example: a 30 degree bend with corners of 80 and 100 scores 30 + 10
                            // + 10 = 50; the score is computed before the bend limit is tested.
                            double num7 = angle + Math.Abs((double) (num2 - 90.0)) + Math.Abs((double) (num3 - 90.0));
                            if (angle <= maxEdgeAngle)
                            {
                                this.EdgeWeight = num7;
                            }
                            else
                            {
                                this.EdgeWeight = 1.7976931348623158E+307;
                            }
                        }
                        else
                        {
                            this.EdgeWeight = 1.7976931348623158E+307;
                        }
                    }
                    else
                    {
                        this.EdgeWeight = 1.7976931348623158E+307;
                    }
                }
                else
                {
                    this.EdgeWeight = 1.7976931348623158E+307;
                }
            }
        }

        /// <summary>
        /// Ties, including sentinels, fall back to node number.
        /// </summary>
        public int CompareTo(SharpEdgeCandidate that)
        {
            int num;
            double edgeWeight = this.EdgeWeight;
            num = edgeWeight.CompareTo(that.EdgeWeight);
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
