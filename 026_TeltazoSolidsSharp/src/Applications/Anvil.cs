/*
 * Ranks mesh edges by the angle between the normals of the two faces that meet at them, and keeps
 * them in a sorted tree so the edge with the smallest angle comes first. IwEdgeToExpand computes
 * each weight. IwEdgesToExpandSorter maps each edge to its entry and keeps that dictionary and the
 * tree in step as edges are re-added or removed. WeightedPossibleEdge orders candidate vertex
 * pairs by weight, then by the node number of V1.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sorting;

namespace Teltazo.SolidsSharp.Applications;

internal class WeightedPossibleEdge : IComparable<WeightedPossibleEdge>
{
    #region Global Variables

    /// <summary>
    ///Possible new EdgeSoln built from V1 and V2.
    /// </summary>
    internal IwPolyVertex V1;
    internal IwPolyVertex V2;
    internal double Weight;

    #endregion

    #region Constructor
    internal WeightedPossibleEdge(IwPolyVertex v1, IwPolyVertex v2, double weight)
    {
        V1 = v1;
        V2 = v2;
        Weight = weight;
    }

    /// <summary>
    /// When weights are equal, the node number of V1 decides the order, so two candidates with the
    /// same weight and the same V1 compare as equal.
    /// </summary>
    public int CompareTo(WeightedPossibleEdge that)
    {
        int compareValue = Weight.CompareTo(that.Weight);
        if (compareValue == 0)
            compareValue = V1.NodeNumber.CompareTo(that.V1.NodeNumber);
        return compareValue;
    }

    public override string ToString()
    {
        return "Weight = " + Weight + " V1 = " + V1.NodeNumber + " V2 = " + V2.NodeNumber;
    }
    #endregion
}

internal class IwEdgesToExpandSorter : IwAObject
{
    #region Fields

    internal Dictionary<IwPolyEdge, IwEdgeToExpand> edgeToExpandMap = [];
    internal TreeBag<IwEdgeToExpand> m_treeSort = [];

    #endregion

    #region Methods
    internal void AddEdge(IwPolyEdge edge)
    {
        // Re-adding an edge first drops its old entry, so its weight is recomputed and the tree
        // holds it only once.
        if (edgeToExpandMap.ContainsKey(edge))
        {
            Remove(edgeToExpandMap[edge]);
            _ = edgeToExpandMap.Remove(edge);
        }
        IwEdgeToExpand edgeExpand = new(edge);
        // Edges that keep the sentinel weight (lamina edges, or faces more than 100 degrees apart)
        // are left out, and any earlier entry for them has already been removed above.
        if (edgeExpand.EdgeWeight == 1.7976931348623158e+307)
            return;

        // The algorithm to expand and select edges is easier if all edge weights are unique.
        while (m_treeSort.Contains(edgeExpand))
            edgeExpand.EdgeWeight += Math.Max(1.0, edgeExpand.EdgeWeight) * 1.0e-12;
        m_treeSort.Add(edgeExpand);
        edgeToExpandMap[edge] = edgeExpand;
    }

    internal void RemoveEdge(IwPolyEdge edge)
    {
        if (edgeToExpandMap.ContainsKey(edge))
        {
            Remove(edgeToExpandMap[edge]);
            _ = edgeToExpandMap.Remove(edge);
        }
    }

    /// <summary>
    /// Touches only the tree, so callers must also clear the map entry, as AddEdge and RemoveEdge
    /// do.
    /// </summary>
    internal void Remove(IwEdgeToExpand edgeExpand)
    {
        _ = m_treeSort.Remove(edgeExpand);
    }

    #endregion

    #region Properties
    internal int Count
    {
        get { return m_treeSort.Count; }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Returns the entry with the lowest weight, which is the edge whose two faces are closest to
    /// coplanar.
    /// </summary>
    internal IwEdgeToExpand First()
    {
        return m_treeSort.First();
    }

    internal bool Contains(IwEdgeToExpand edgeExpand)
    {
        return m_treeSort.Contains(edgeExpand);
    }
    #endregion
}

internal class IwEdgeToExpand : IComparable<IwEdgeToExpand>
{
    #region Properties
    internal double EdgeWeight { get; set; }
    internal IwPolyEdge Edge { get; set; }
    #endregion

    #region Constructor
    internal IwEdgeToExpand(IwPolyEdge edge)
    {
        Edge = edge;
        // Starts at the sentinel, so a lamina edge with no radial face keeps it and is never
        // sorted.
        EdgeWeight = 1.7976931348623158e+307;
        if (edge.IsLamina())
            return;

        IwPolyEdge otherEdge = edge.Radial;

        // For example, coplanar faces give 0 degrees and a right-angle fold gives 90, while 120
        // falls above the cutoff below.
        double degrees = edge.PolyFace.GetNormal(true).AngleBetweenInDegrees(otherEdge.PolyFace.GetNormal(true));

        if (degrees > 100.0)
        {
            EdgeWeight = 1.7976931348623158e+307;
            return;
        }
        EdgeWeight = degrees;
    }
    #endregion

    #region Methods
    public int CompareTo(IwEdgeToExpand that)
    {
        int compareValue = EdgeWeight.CompareTo(that.EdgeWeight);
        if (compareValue == 0)
            compareValue = Edge.NodeNumber.CompareTo(that.Edge.NodeNumber);
        return compareValue;
    }

    internal void DrawAndShow()
    {
        Gfx.Cyan();
        Draw();
        Gfx.Show(false);
    }

    internal void Draw()
    {
        Edge.Draw();
    }
    #endregion

}
