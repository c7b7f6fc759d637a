/*
 * Holds the state of one offset-distance slider as plain get/set properties: a sliding direction,
 * a wrong-side-of-mesh flag, a recompute flag, and a point on and distance to the original.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public class IwOffsetDistanceSlider
    {
        /// <summary>
        /// A new slider starts with NeedsUpdating set, so callers see it as needing a recompute.
        /// PointOnOriginal starts at zero and DistanceToOriginal at 0 until a caller assigns them.
        /// </summary>
        public IwOffsetDistanceSlider(IwVector3d slidingVector)
        {
            this.NeedsUpdating = true;
            this.SlidingVector = slidingVector;
        }
        private bool m_onWrongSideOfMesh;
        public bool OnWrongSideOfMesh
        {
            get { return this.m_onWrongSideOfMesh; }
            set { this.m_onWrongSideOfMesh = value; }
        }
        private IwVector3d m_slidingVector;
        public IwVector3d SlidingVector
        {
            get { return this.m_slidingVector; }
            set { this.m_slidingVector = value; }
        }
        private bool m_needsUpdating = true;
        public bool NeedsUpdating
        {
            get { return this.m_needsUpdating; }
            set { this.m_needsUpdating = value; }
        }

        private IwVector3d m_pointOnOriginal = IwVector3d.Zero;
        public IwVector3d PointOnOriginal
        {
            get { return this.m_pointOnOriginal; }
            set { this.m_pointOnOriginal = value; }
        }

        private double m_distanceToOriginal = 0;
        public double DistanceToOriginal
        {
            get { return this.m_distanceToOriginal; }
            set { this.m_distanceToOriginal = value; }
        }
    }
}
