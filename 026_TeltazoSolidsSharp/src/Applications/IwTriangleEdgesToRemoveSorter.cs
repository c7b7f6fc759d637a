/*
 * Ranks candidate edges between two faces by the angle between the face normals plus how far the
 * corner angles beside the edge are from 90 degrees. Accepted candidates are kept in a sorted bag
 * so the lowest weight can be taken first. IwTriangleEdgeToRemove computes the weight and gives a
 * sentinel maximum to the edges it rejects. The sorter drops those and maps each edge to its
 * single current entry so that entry can be replaced or removed.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sorting;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Teltazo.SolidsSharp.Applications;

class IwTriangleEdgesToRemoveSorter : IwAObject
{
    internal IwTriangleEdgesToRemoveSorter(double maxEdgeAngle, double minCornerAngle)
    {
        MaxEdgeAngle = maxEdgeAngle;
        MinCornerAngle = minCornerAngle;
    }

    internal Dictionary<IwPolyEdge, IwTriangleEdgeToRemove> edgeToRemoveMap = new();
    internal TreeBag<IwTriangleEdgeToRemove> m_treeSort = new();
    internal double MaxEdgeAngle { get; set; } = 60;
    internal double MinCornerAngle { get; set; } = 45;

    /// <summary>
    /// Any earlier entry for the edge is removed first, so re-adding an edge whose new weight is
    /// rejected drops it entirely.
    /// </summary>
    internal void AddEdge(IwPolyEdge edge)
    {
        if (edgeToRemoveMap.ContainsKey(edge))
        {
            Remove(edgeToRemoveMap[edge]);
            edgeToRemoveMap.Remove(edge);
        }

        IwTriangleEdgeToRemove triEdgeExpand = new(edge, MaxEdgeAngle, MinCornerAngle);

        if (triEdgeExpand.EdgeWeight == 1.7976931348623158e+307)
        {
            return;
        }

        // Nudges the weight up by a relative 1e-12 until the bag reports no equal entry; e.g.
        // weight 30 becomes 30.00000000003.
        while (m_treeSort.Contains(triEdgeExpand))
        {
            triEdgeExpand.EdgeWeight += Math.Max(1.0, triEdgeExpand.EdgeWeight) * 1.0e-12;
        }

        m_treeSort.Add(triEdgeExpand);
        edgeToRemoveMap[edge] = triEdgeExpand;
    }

    internal void RemoveEdge(IwPolyEdge edge)
    {
        if (edgeToRemoveMap.ContainsKey(edge))
        {
            Remove(edgeToRemoveMap[edge]);
            edgeToRemoveMap.Remove(edge);
        }
    }

    internal void Remove(IwTriangleEdgeToRemove edgeExpand)
    {
        m_treeSort.Remove(edgeExpand);
    }

    internal int Count => m_treeSort.Count;

    internal IwTriangleEdgeToRemove First()
    {
        return m_treeSort.First();
    }

    internal bool Contains(IwTriangleEdgeToRemove edgeExpand)
    {
        return m_treeSort.Contains(edgeExpand);
    }
}

class IwTriangleEdgeToRemove : IComparable<IwTriangleEdgeToRemove>
{
    internal double EdgeWeight { get; set; }

    internal IwPolyEdge Edge { get; set; }

    /// <summary>
    /// An edge rejected by any test below keeps the sentinel weight set first.
    /// </summary>
    internal IwTriangleEdgeToRemove(IwPolyEdge edge, double maxEdgeAngle, double minCornerAngle)
    {
        Edge = edge;
        EdgeWeight = 1.7976931348623158e+307;

        if (edge.IsLamina())
        {
            return; // Do not collapse lamina edges.
        }

        IwPolyEdge radialEdge = edge.Radial;

        double edgeAngle = edge.PolyFace.GetNormal().AngleBetweenInDegrees(radialEdge.PolyFace.GetNormal());

        double cornerAngle1 = edge.CWPolyEdge.CalculatePositiveCCWAngleDeg();
        double cornerAngle2 = radialEdge.CWPolyEdge.CalculatePositiveCCWAngleDeg();

        if (cornerAngle1 < minCornerAngle || cornerAngle2 < minCornerAngle)
        {
            EdgeWeight = 1.7976931348623158e+307; //corner angle to small or causing a fold, do not collapse!
            return;
        }

        if (cornerAngle1 > 140 || cornerAngle2 > 140)
        {
            EdgeWeight = 1.7976931348623158e+307; //corner angle too large, do not collapse!
            return;
        }

        double edgeLength = edge.Length();

        double otherEdgeLength1 = Math.Min(edge.CCWPolyEdge.Length(), edge.CWPolyEdge.Length());
        double otherEdgeLength2 = Math.Min(radialEdge.CCWPolyEdge.Length(), radialEdge.CWPolyEdge.Length());

        // Rejects an edge shorter than half the shorter neighbouring edge on either side: with
        // neighbours of length 4 and 6, anything under 2 is refused.
        if (edgeLength < otherEdgeLength1 / 2 || edgeLength < otherEdgeLength2 / 2)
        {
            EdgeWeight = 1.7976931348623158e+307; //edge length to small, do not collapse!
            return;
        }

        // Lower is better: normals 10 degrees apart with corners of 80 and 100 give 10 + 10 + 10 =
        // 30.
        double weight = edgeAngle + Math.Abs(cornerAngle1 - 90) + Math.Abs(cornerAngle2 - 90);

        if (edgeAngle > maxEdgeAngle)
        {
            EdgeWeight = 1.7976931348623158e+307;
        }
        else
        {
            EdgeWeight = weight;
        }
    }

    /// <summary>
    /// Ties on weight fall back to NodeNumber, so distinct edges with equal weights still order
    /// consistently.
    /// </summary>
    public int CompareTo(IwTriangleEdgeToRemove that)
    {
        int comparison = EdgeWeight.CompareTo(that.EdgeWeight);
        if (comparison == 0)
        {
            comparison = Edge.NodeNumber.CompareTo(that.Edge.NodeNumber);
        }
        return comparison;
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
}
