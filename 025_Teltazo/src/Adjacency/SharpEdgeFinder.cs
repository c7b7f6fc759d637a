/*
 * Holds the two thresholds that a SharpEdgeCandidate takes, a maximum face bend and a minimum
 * corner angle, both in degrees. It keeps them together with a dictionary from edge to candidate
 * and a TreeBag of candidates.
 */
namespace Adjacency
{
    using Teltazo.SolidsSharp.Sorting;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal sealed class SharpEdgeFinder : IwAObject
    {
        /// <summary>
        /// The constructor always overwrites these defaults of 60 and 45 degrees.
        /// </summary>
        private double maxEdgeAngle = 60.0;
        private double minCornerAngle = 45.0;
        internal Dictionary<IwPolyEdge, SharpEdgeCandidate> edgeCandidates = new Dictionary<IwPolyEdge, SharpEdgeCandidate>();
        internal TreeBag<SharpEdgeCandidate> candidates = new TreeBag<SharpEdgeCandidate>();

        /// <summary>
        /// Values are stored as given, with no range check.
        /// </summary>
        internal SharpEdgeFinder(double maxEdgeAngle, double minCornerAngle)
        {
            this.MaxEdgeAngle = maxEdgeAngle;
            this.MinCornerAngle = minCornerAngle;
        }

        internal double MaxEdgeAngle
        {
            get
            {
                return this.maxEdgeAngle;
            }
            set
            {
                this.maxEdgeAngle = value;
            }
        }

        internal double MinCornerAngle
        {
            get
            {
                return this.minCornerAngle;
            }
            set
            {
                this.minCornerAngle = value;
            }
        }

        /// <summary>
        /// Reports the bag's size, not the dictionary's.
        /// </summary>
        internal int CandidateCount
        {
            get
            {
                return this.candidates.Count;
            }
        }
    }
}
