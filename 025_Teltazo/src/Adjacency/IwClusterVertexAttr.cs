/*
 * Defines a per-edge cost attribute that points back to its owning polygon edge, and a bag that
 * holds such attributes. Attributes order themselves by Cost, so the tree-based bag can sort edges
 * by cost. The bag's count is read straight from the inner bag.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

using Teltazo.SolidsSharp.Sorting;

namespace Adjacency
{
    sealed class QuadricEdgeBag : IwAObject
    {
        internal TreeBag<QuadricEdgeAttr> edgeBag = new TreeBag<QuadricEdgeAttr>();
        internal int EdgeCount { get {
                return edgeBag.Count;
            } }
    }
    sealed class QuadricEdgeAttr : IwAttribute, System.IComparable
    {
        internal QuadricEdgeAttr(int ID, IwPolyEdge pOwningIwPolyEdge, IwAttributeBehaviorType IwAttributeBehaviorType = IwAttributeBehaviorType.Copy)
            : base(ID, IwAttributeBehaviorType)
        {
            OwningEdge = pOwningIwPolyEdge;
        }
        internal IwPolyEdge OwningEdge
        {
            get { return m_pOwningIwPolyEdge; }
            set { m_pOwningIwPolyEdge = value; }
        }


        public int CompareTo(Object otherQuadricEdgeAttr)
        {
            // Orders by Cost alone, in ascending order: 1.5 sorts before 2.0, and equal costs
            // compare as 0. An argument of another type throws on the cast.
            QuadricEdgeAttr iqea = (QuadricEdgeAttr)otherQuadricEdgeAttr;
            double val = Cost;
            return val.CompareTo(iqea.Cost);
        }

        internal double Cost { get; set; }

        IwVector3d m_qHint = IwVector3d.Zero;
        IwPolyEdge m_pOwningIwPolyEdge;
    }
}
