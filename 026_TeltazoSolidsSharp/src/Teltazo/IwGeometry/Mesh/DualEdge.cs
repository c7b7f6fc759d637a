using System;

namespace Teltazo.IwGeometry.Mesh
{
    /// <summary>
    /// DualEdges are used to find the best fit surfaces of the mesh segmentation
    /// </summary>
    class DualEdge : IComparable<DualEdge>
    {
        /// <summary>
        /// Shared across all instances and never reset, so nodeNumber identifies an edge for its
        /// lifetime.
        /// </summary>
        static int totalCount = 0;

        internal FaceCluster faceCluster;
        /// <summary>
        /// Each link between two clusters is a pair of edges, one in each cluster's list, that
        /// point to each other through mate.
        /// </summary>
        internal DualEdge mate;
        internal double mergeCost;
        internal DualEdge next;
        internal int nodeNumber = totalCount;

        internal bool collapsed = false;
        internal bool primaryEdge;
        internal DualEdge(FaceCluster fc)
        {
            totalCount++;
            // A primary edge is created first, and its mate links back through the second
            // constructor.
            primaryEdge = true;
            faceCluster = fc;
        }

        internal DualEdge(FaceCluster fc, DualEdge mateEdge)
        {
            totalCount++;
            primaryEdge = false;
            faceCluster = fc;
            mate = mateEdge;
            // This links both directions, so the mate argument must not be null.
            mateEdge.mate = this;
        }

        /// <summary>
        /// This allows DualEdges to be placed in Sorted Lists if need be
        /// </summary>
        public int CompareTo(DualEdge that)
        {
            // Orders edges by ascending merge cost, so the cheapest merge sorts first. Equal costs
            // compare as 0.
            return mergeCost.CompareTo(that.mergeCost);
        }

        /// <summary>
        /// This creates a String Representation of the object
        /// </summary>
        public override string ToString()
        {
            string name = "Dual Edge #{0}  Mate={1}, Cost={2}, FC={3}, FCMate={4}";
            // Throws if mate is unset, which happens on a primary edge before its partner is
            // built.
            return string.Format(name, this.nodeNumber,
                                       this.mate.nodeNumber,
                                       this.mergeCost,
                                       this.faceCluster.nodeNumber,
                                       this.mate.faceCluster.nodeNumber);
        }
    }
}
