/*
 * Holds an error value and a point for one polygon edge, stored as an attribute of that edge.
 * CompareTo orders these attributes by error alone, smaller errors first. The point and error are
 * set separately and are not checked against each other.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Polygon
{
    public class IwSplitEdgeAttr : IwAttribute, IComparable
    {
        private IwPolyEdge owningEdge;
        private double error;
        /// <summary>
        /// Stays at IwVector3d.Zero until SetPoint is called.
        /// </summary>
        private IwVector3d point = IwVector3d.Zero;

        public IwSplitEdgeAttr(int lAttributeID, IwPolyEdge owningEdge, IwAttributeBehaviorType eBehavior = IwAttributeBehaviorType.Copy) : base(lAttributeID, eBehavior)
        {
            this.OwningEdge = owningEdge;
        }

        public IwPolyEdge OwningEdge
        {
            get
            {
                return this.owningEdge;
            }
            set
            {
                this.owningEdge = value;
            }
        }

        public int CompareTo(object otherQuadricEdgeAttr)
        {
            // Any other object type makes this cast throw, and a null argument throws when its
            // Error is read.
            IwSplitEdgeAttr oqea = (IwSplitEdgeAttr)otherQuadricEdgeAttr;
            return this.Error.CompareTo(oqea.Error);
        }

        public void SetPoint(IwVector3d crNewPoint)
        {
            this.point = crNewPoint;
        }

        public IwVector3d GetPoint()
        {
            return this.point;
        }

        public double Error
        {
            get
            {
                return this.error;
            }
            set
            {
                this.error = value;
            }
        }
    }
}
