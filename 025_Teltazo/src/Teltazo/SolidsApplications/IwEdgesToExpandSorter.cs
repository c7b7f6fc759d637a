using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.AdvancedSorting;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Class building upon IwPolyFaces and IwRelationships to build support for 
    /// an ExpandSplitMerge Algorithm instead of simply a SplitMerge Algorithm
    /// 
    /// This will be used inside of IwSpveSortExpand by increasing the number
    /// of edges, expand the options for how to improve the brep
    /// This exponentially increases the number of iterations, but does in fact help close gaps
    /// and may be able to join together box brep with no European solution 
    /// 
    /// </summary>
    internal class IwEdgesToExpandSorter : IwAObject
    {
        internal void AddEdge(IwPolyEdge edge)
        {

            // Any earlier entry for this edge is dropped before re-inserting, so the sorter holds
            // at most one entry per edge.
            if (edgeToExpandMap.ContainsKey(edge))
            {
                Remove(edgeToExpandMap[edge]);
                edgeToExpandMap.Remove(edge);
            }
            IwEdgeToExpand diff = new IwEdgeToExpand(edge);
            // The sentinel weight marks lamina edges and faces meeting at more than 100 degrees;
            // these are never queued.
            if (diff.EdgeWeight == 1.7976931348623158e+307)
                return;
            // Equal weights are nudged up by a relative 1e-12, or by an absolute 1e-12 below
            // weight 1, until the entry is unique in the bag. For example, 30.0 becomes
            // 30.00000000003.
            while(m_treeSort.Contains(diff))
                diff.EdgeWeight += Math.Max(1, diff.EdgeWeight) * 0.000000000001;
            // The new entry is stored in edgeToExpandMap, so RemoveEdge and the check above
            // can find it through the map.
            m_treeSort.Add(diff);
            edgeToExpandMap[edge] = diff;
        }
        internal void RemoveEdge(IwPolyEdge edge)
        {
            if (edgeToExpandMap.ContainsKey(edge))
            {
                Remove(edgeToExpandMap[edge]);
                edgeToExpandMap.Remove(edge);
            }
        }
        internal void Remove(IwEdgeToExpand edgeExpand)
        {
            m_treeSort.Remove(edgeExpand);
        }
        internal int Count
        {
            get
            {
                return m_treeSort.Count;
            }
        }
        internal IwEdgeToExpand First()
        {
            // First() returns the smallest angle, which is the best edge to expand.
            return m_treeSort.First();
        }
        internal bool Contains(IwEdgeToExpand edgeExpand)
        {
            return m_treeSort.Contains(edgeExpand);
        }
        internal Dictionary<IwPolyEdge, IwEdgeToExpand> edgeToExpandMap =
            new Dictionary<IwPolyEdge, IwEdgeToExpand>();

        internal TreeBag<IwEdgeToExpand> m_treeSort = new TreeBag<IwEdgeToExpand>();
    }


    /// <summary>
    /// Interior Edge sorting is VERY expensive
    /// Building initially and then removing the two edges and inserting the new edge is expensive
    /// </summary>
    internal class IwEdgeToExpand : IComparable<IwEdgeToExpand>
    {
        internal double EdgeWeight { get; set; }
        internal IwPolyEdge Edge { get; set; }     // The interior edge
        internal IwEdgeToExpand(IwPolyEdge edge)
        {
            this.Edge = edge;
            // The sentinel value is kept for lamina edges, which have no opposite face.
            this.EdgeWeight = 1.7976931348623158e+307;
            if (edge.IsLamina())
                return;
            // As the angle between faces becomes large, they are not good faces to merge.
            IwPolyEdge edgeOpposite = edge.Radial;
            // The weight is the angle in degrees between the normals of the two faces sharing this
            // edge, so coplanar faces get 0.
            double angle = edge.PolyFace.GetNormal(true).AngleBetweenInDegrees(edgeOpposite.PolyFace.GetNormal(true));
            if (angle > 100.0)
            {
                this.EdgeWeight = 1.7976931348623158e+307;
                return;
            }
            this.EdgeWeight = angle;
        }

        public int CompareTo(IwEdgeToExpand that)
        {
            // Ties fall back to NodeNumber so equal angles still order consistently.
            int a = EdgeWeight.CompareTo(that.EdgeWeight);
            if (a == 0)
            {
                a = Edge.NodeNumber.CompareTo(that.Edge.NodeNumber);
            }
            return a;
        }
        public void d()
        {
            Gfx.Cyan();
            this.Draw();
            Gfx.Show(false);
        }
        public void Draw()
        {
            Edge.Draw();
        }
    }
}
