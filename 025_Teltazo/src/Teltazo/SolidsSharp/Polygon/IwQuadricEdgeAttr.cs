namespace Teltazo.SolidsSharp.Polygon
{
    using Core;
    using System;

    /// <summary>
    /// Contains error associated with collapsing an edge.
    /// Also contains new point for collapsed edge.
    /// </summary>
    internal class IwQuadricEdgeAttr : IwAttribute, IComparable
    {
        internal IwPolyEdge OwningEdge { get; set; }
        private IwVector3d m_newPoint = IwVector3d.Zero;
        /// <summary>
        /// Error associated with collapsing this edge.
        /// </summary>
        private double m_error;

        internal IwQuadricEdgeAttr(int lAttributeID, IwPolyEdge owningEdge, IwAttributeBehaviorType eBehavior = IwAttributeBehaviorType.None) :
            base(lAttributeID, eBehavior)
        {
            OwningEdge = owningEdge;
        }

        /// <summary>
        /// Ordering and equality in the sorter rest on Error alone, so changing Error while the
        /// attribute sits in a sorter breaks its order; remove it, change it, then add it again.
        /// </summary>
        public int CompareTo(object otherQuadricEdgeAttr)
        {
            // Throws InvalidCastException when the other object is not an IwQuadricEdgeAttr.
            IwQuadricEdgeAttr loop = (IwQuadricEdgeAttr) otherQuadricEdgeAttr;
            return Error.CompareTo(loop.Error);
        }

        internal void SetPoint(IwVector3d newPoint)
        {
            m_newPoint = newPoint;
        }

        internal IwVector3d GetPoint()
        {
            return m_newPoint;
        }

        internal double Error { get {  return m_error; } set {  m_error = value; } }
    }
}
